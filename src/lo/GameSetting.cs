/*
 * Data for one game. String fields start as empty rather than null; other fields start at zero or
 * false.
 */
namespace lo
{
    // One entry of config_setting.json.
    public class GameSetting
    {
        public int id;
        public string name = "";
        public GameType type;
        public bool recommend;
        public string exe = "";
        public string appData = "";
        public string gameData = "";
        public bool doubleplayer;
        public bool overlayDisable;
        public int time;
    }
}
