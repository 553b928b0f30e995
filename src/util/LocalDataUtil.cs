/*
 * Loads the game list once from the JSON file at Config.GAME_SETTING_PATH and answers lookups over
 * it. GameSettingFilter keeps a second list without the ids in CommonModel's invalid set, and its
 * recommended, by-type and idle lists read that copy. Init must run before RefreshValidGames, and
 * RefreshValidGames must run before those readers.
 */
using lo;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

public static class LocalDataUtil
{
    private static List<GameSetting> allGames;

    public static void Init()
    {
        allGames = JsonConvert.DeserializeObject<List<GameSetting>>(File.ReadAllText(Config.GAME_SETTING_PATH));
    }

    public static List<GameSetting> GetAllGameSetting()
    {
        return allGames;
    }

    public static GameSetting GetGameSettingById(int id)
    {
        // Gives null when no game has this id; with duplicate ids, the first in file order wins.
        return allGames.Find(game => game.id == id);
    }

    // The games not flagged invalid by the server, in file order.
    public static class GameSettingFilter
    {
        private static List<GameSetting> validGames;

        public static void RefreshValidGames()
        {
            HashSet<int> invalid = CommonModel.getInstance().InvalidGames;
            validGames = allGames.FindAll(game => !invalid.Contains(game.id));
        }

        public static List<GameSetting> RecomentGameList
        {
            get
            {
                return validGames.FindAll(game => game.recommend);
            }
        }

        public static List<GameSetting> GetGameListByType(GameType type)
        {
            return validGames.FindAll(game => game.type == type);
        }

        public static List<GameSetting> IdleVideoGameList
        {
            get
            {
                // Returns the stored list itself, so changes to it alter what the other filters
                // see.
                return validGames;
            }
        }
    }
}
