/*
 * Plain data record for one Settings entry, saved and loaded inside the Settings XML.
 */
namespace IxroTro.Data
{
    public class Entry
    {
        # region Public Members

        public int ID;
        public string Name;
        public bool ExactMatch;
        public string ObjectClass;

        #endregion
    }
}
