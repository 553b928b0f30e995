// config_play.json
public class PlayConfig
{
    public string deviceId;
    public string server;
    /// <summary>
    /// Held as a string, not a time, so callers must parse it.
    /// </summary>
    public string shutdownTime;
    public float costInterval;
    public int renewRemainsTime;
}
