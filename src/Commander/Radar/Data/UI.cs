/*
 * Plain settings bag for one server and player: radar window size, position and three on/off
 * options, persisted by XMLRepository.
 */
namespace Commander.Radar.Data {

    public class UI {

        public string ServerName { get; set; }
        public string PlayerName { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public bool UsePointer { get; set; }
        public bool UseMarkers { get; set; }
        public bool UseAlerts { get; set; }
    }
}
