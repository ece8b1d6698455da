/*
 * Plain data record for one saved entry, persisted by XMLRepository.
 */
namespace Commander.Radar.Data {

    public class Entry {

        public int ID;
        public string Name;
        public bool ExactMatch;
        public string ObjectClass;
    }
}
