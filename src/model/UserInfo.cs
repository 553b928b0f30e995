/// <summary>
/// A signed-in player, whose openid GameModel joins with a game id to name saves.
/// </summary>
public class UserInfo
{
    public string openid;
    public string nickname;
    public string headimgurl;
    public int saveTime;
}
