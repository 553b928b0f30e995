// port.json
public class PortConfig
{
    public int ChargePort;
    public string GameRes;
}
