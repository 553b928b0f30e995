/// <summary>
/// Builds save names from the signed-in player: the lazily created GameModel joins CommonModel's
/// user openid and a game id, so openid abc and game 7 give "abc_7", and no signed-in user gives
/// null.
/// </summary>
public class GameSaveName
{
    public string saveName;
}

public class GameModel
{
    private static GameModel instance;

    public static GameModel getInstance()
    {
        if (instance == null)
        {
            instance = new GameModel();
        }
        return instance;
    }

    public GameSaveName GetSaveGameName(int gameId)
    {
        UserInfo user = CommonModel.getInstance().User;
        if (user == null)
        {
            return null;
        }
        return new GameSaveName { saveName = string.Format("{0}_{1}", user.openid, gameId) };
    }
}
