/*
 * Plays the preview video for a game into a temporary RenderTexture, which other components read
 * through VideoRenderTexture. PlayGameVideo records the game id and sets the file URL. When
 * playback starts, the texture is resized if needed, OnGameVideoStarted is raised with that id and
 * a VIDEO_PLAYER_START model update is sent. At the clip's end, OnGameVideoEnded fires with the
 * same id. The idle player pauses and resumes it through Pause and Resume.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Video;

// 游戏视频播放器
public class GameVideoPlayer : MonoBehaviour
{
    private VideoPlayer player;

    public static GameVideoPlayer Instance { get; private set; }

    public GameVideoState OnGameVideoStarted;
    public GameVideoState OnGameVideoEnded;
    /// <summary>
    /// This holds the id from the latest PlayGameVideo call, even when that call found no file and
    /// left the url unchanged, so start and end events report the most recently requested id.
    /// </summary>
    private int playGameId;

    private void Awake()
    {
        Instance = this;
        player = GetComponent<VideoPlayer>();
        player.targetTexture = null;
        player.started += OnVideoStarted;
        player.loopPointReached += OnVideoEnded;
    }

    /// <summary> 视频播放开始回调 </summary>
    private void OnVideoStarted(VideoPlayer source)
    {
        RenderTexture newTexture = null;
        RenderTexture texture = source.targetTexture;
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
        OnGameVideoStarted?.Invoke(playGameId);

        // 通知开始播放游戏
        CommonModel.getInstance().UpdateModel("VIDEO_PLAYER_START");
    }

    private void OnDestroy()
    {
        // The last temporary texture is returned to the pool here. Earlier ones are released in
        // OnVideoStarted when they are swapped out.
        if (player.targetTexture != null)
            RenderTexture.ReleaseTemporary(player.targetTexture);
    }

    /// <summary> 视频结束回调 </summary>
    private void OnVideoEnded(VideoPlayer source)
    {
        OnGameVideoEnded?.Invoke(playGameId);
    }

    /// <summary> 播放游戏视频 </summary>
    public void PlayGameVideo(int gameId)
    {
        string videoPath = Path.Combine(GameIconCache.GameResPath, $"{gameId}.mp4");
        this.playGameId = gameId;
        if (player.targetTexture != null)
        {
            ClearRenderTexture(player.targetTexture);
        }
        if (!File.Exists(videoPath))
        {
            Log.Instance.Info("视频不存在:" + videoPath);
            return;
        }
        player.url = "file://" + videoPath;
    }

    /// <summary>
    /// 游戏视频渲染纹理
    /// </summary>
    public RenderTexture VideoRenderTexture => player.targetTexture;

    /// <summary> 暂停 </summary>
    public void Pause()
    {
        player.Pause();
    }

    /// <summary> 恢复 </summary>
    public void Resume()
    {
        // Play is called only when the player is paused, so Resume does nothing if the player is
        // stopped or was never started.
        if (player.isPaused)
        {
            player.Play();
        }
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
