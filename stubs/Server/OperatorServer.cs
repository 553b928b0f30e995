// Stand-in for the operator's server: every device id is registered and valid; opening a device's
// qrcodeUrl signs a new user in there with no time; buying is never paid (only a test's GiveTime
// adds time); uploaded saves and logs are kept in memory. Also startable in-process by tests.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

public class OperatorServer
{
    public class User
    {
        public string openid;
        public string nickname;
        public string headimgurl;
        public int saveTime;
    }

    private class Device
    {
        public List<int> invalidGames = new List<int>();
        public User user;
    }

    // A blank 1x1 white PNG, the head image of every user.
    private static readonly byte[] HeadPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGP4DwQACfsD/fteaysAAAAASUVORK5CYII=");

    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
    private int userCount;

    public readonly string BaseUrl;
    // Uploaded saves by "{openid}_{game}", logs by "{id}_{mode}" (the last upload of each).
    public readonly Dictionary<string, byte[]> Saves = new Dictionary<string, byte[]>();
    public readonly Dictionary<string, byte[]> Logs = new Dictionary<string, byte[]>();

    public OperatorServer(int port)
    {
        BaseUrl = string.Format("http://127.0.0.1:{0}/", port);
        listener.Prefixes.Add(BaseUrl);
    }

    public void Start()
    {
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    // Test only: paid time for the user signed in on that device.
    public void GiveTime(string deviceId, int seconds)
    {
        lock (devices)
        {
            User user = GetDevice(deviceId).user;
            if (user == null)
            {
                throw new InvalidOperationException("no user signed in on " + deviceId);
            }
            user.saveTime += seconds;
        }
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            HttpListenerRequest request = context.Request;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            byte[] reply;
            try
            {
                lock (devices)
                {
                    reply = Handle(request, context.Response);
                }
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 400;
                reply = Encoding.UTF8.GetBytes(e.Message);
            }
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }
    }

    private byte[] Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        NameValueCollection query = request.QueryString;
        string path = request.Url.AbsolutePath.Trim('/');
        switch (path)
        {
            case "head.png":
                response.ContentType = "image/png";
                return HeadPng;
            case "save":
                Saves[query["openid"] + "_" + query["game"]] = ReadBody(request);
                return new byte[0];
            case "log":
                Logs[query["id"] + "_" + query["mode"]] = ReadBody(request);
                return new byte[0];
        }

        string id = query["id"];
        Device device = GetDevice(id);
        User user = device.user != null && device.user.openid == query["openid"] ? device.user : null;
        switch (path)
        {
            case "device":
            case "buy":
                break;
            case "login":
                userCount++;
                device.user = new User { openid = Guid.NewGuid().ToString("N"), nickname = "玩家" + userCount, headimgurl = BaseUrl + "head.png" };
                break;
            case "cost":
                if (user != null)
                {
                    user.saveTime = Math.Max(0, user.saveTime - int.Parse(query["seconds"]));
                }
                break;
            case "logout":
                if (user != null)
                {
                    device.user = null;
                }
                break;
            case "invalid":
                device.invalidGames = query["ids"].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                break;
            default:
                response.StatusCode = 404;
                return new byte[0];
        }
        response.ContentType = "application/json; charset=utf-8";
        string qrcodeUrl = BaseUrl + "login?id=" + Uri.EscapeDataString(id);
        return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { valid = true, qrcodeUrl, device.invalidGames, device.user }));
    }

    private Device GetDevice(string id)
    {
        Device device;
        if (!devices.TryGetValue(id, out device))
        {
            device = new Device();
            devices[id] = device;
        }
        return device;
    }

    private static byte[] ReadBody(HttpListenerRequest request)
    {
        MemoryStream body = new MemoryStream();
        request.InputStream.CopyTo(body);
        return body.ToArray();
    }
}
