/*
 * Shows an idle screen with a looping random game video, the device id and a QR code. On enable it
 * refreshes the QR code, pauses the shared GameVideoPlayer and plays a random video from the idle
 * list. Each time a clip reaches its end, another random one is picked, and on disable the game
 * player is resumed. Frames go into a temporary RenderTexture that is resized whenever a clip
 * starts and is shown through a child RawImage. The QRCODE_URL_UPDATE message regenerates the
 * code.
 */
using lo;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.UI;
using UnityEngine.Video;

// 游戏空闲视频播放器
public class GameIdleVideoPlayer : ModelMessageCarer
{
    public GameObject GoQrcode;
    /// <summary> 二维码图片 </summary>
    public QRCodeGenerator QRCode;
    /// <summary> 设备ID </summary>
    public Text TextDeviceId;

    private VideoPlayer player;
    private RawImage RenderImage;
    private int playGameId;

    public static GameIdleVideoPlayer Instance { get; private set; }

    /// <summary>
    /// Deactivating the object here keeps it hidden until something activates it, which then runs
    /// OnEnable. Instance is still set, so other code can reach the component while it is inactive.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        Instance = this;
        player = GetComponent<VideoPlayer>();
        player.targetTexture = null;
        player.started += OnVideoStarted;
        player.loopPointReached += OnVideoEnded;
        RenderImage = GetComponentInChildren<RawImage>();
        GetComponent<Image>().enabled = true;
        gameObject.SetActive(false);
    }

    private void OnVideoStarted(VideoPlayer source)
    {
        RenderTexture newTexture = null;
        RenderTexture texture = source.targetTexture;
        // A new temporary texture is taken only when there is none or its size differs from the
        // video's, such as a 1920x1080 clip after a 1280x720 one. The old texture is released only
        // after the swap.
        if (texture == null || source.width != texture.width || source.height != texture.height)
        {
            newTexture = RenderTexture.GetTemporary((int)source.width, (int)source.height, 2, GraphicsFormat.R8G8B8A8_UNorm);
        }
        if (newTexture != null)
        {
            source.targetTexture = newTexture;
            if (texture != null)
                RenderTexture.ReleaseTemporary(texture);
        }
        RenderImage.texture = player.targetTexture;
    }

    private void OnVideoEnded(VideoPlayer source)
    {
        PlayRandomGameVideo();
    }

    public override string[] CareMessages => new string[] { "QRCODE_URL_UPDATE" };

    public override void UpdateData(string type)
    {
        switch (type)
        {
            case "QRCODE_URL_UPDATE":
                UpdateQrcode();
                break;
            default:
                break;
        }
    }

    private void OnEnable()
    {
        UpdateQrcode();
        GameVideoPlayer.Instance.Pause();
        PlayRandomGameVideo();
    }

    private void OnDisable()
    {
        if (GameVideoPlayer.Instance != null)
        {
            GameVideoPlayer.Instance.Resume();
        }
    }

    /// <summary> 更新二维码 </summary>
    private void UpdateQrcode()
    {
        bool valid = CommonModel.getInstance().IsDeviceValid;
        TextDeviceId.text = CommonModel.getInstance().DeviceId;
        GoQrcode.SetActive(valid);
        if (valid)
        {
            QRCode.Generate(CommonModel.getInstance().QRCodeUrl);
        }
    }

    /// <summary> 随机播放一个游戏视频 </summary>
    private void PlayRandomGameVideo()
    {
        List<GameSetting> list = LocalDataUtil.GameSettingFilter.IdleVideoGameList;
        if (list == null || list.Count == 0)
            return;
        // With integer arguments, Random.Range excludes the upper bound, so with 3 entries it
        // returns 0, 1 or 2.
        int random = Random.Range(0, list.Count);
        GameSetting setting = list[random];
        PlayGameVideo(setting.id);
    }

    /// <summary> 播放指定游戏ID的视频 </summary>
    public void PlayGameVideo(int gameId)
    {
        string videoPath = Path.Combine(GameIconCache.GameResPath, $"{gameId}.mp4");
        this.playGameId = gameId;
        if (player.targetTexture != null)
        {
            ClearRenderTexture(player.targetTexture);
        }
        // The previous frame is cleared before the file check, so a missing video leaves a blank
        // texture instead of the last clip's frame.
        if (!File.Exists(videoPath))
        {
            Log.Instance.Info("视频不存在:" + videoPath);
            return;
        }
        Log.Instance.Info("播放空闲视频:" + videoPath);
        player.url = "file://" + videoPath;
    }

    /// <summary> 清空RenderTexture </summary>
    void ClearRenderTexture(RenderTexture needToClear)
    {
        RenderTexture currentActiveRT = RenderTexture.active;
        RenderTexture.active = needToClear;
        GL.Clear(true, true, Color.clear);
        RenderTexture.active = currentActiveRT;
    }
}
