using lo;
using UnityEngine;
using UnityEngine.UI;

// 游戏的Item
public class GameItem : MonoBase
{
    public GameObject GoDouble;  //双人标记
    public GameObject GoCloud;   //云端标记
    public RawImage RawimgVideo; //游戏视频
    public RawImage RawimgIcon;  //游戏图片
    public GameObject GoSelected;//选中框
    public Text TextName;        //游戏名
    private bool selected;       //是否选中

    protected override void Awake()
    {
        base.Awake();

        // 游戏选框置灰
        GoSelected.SetActive(false);
    }

    void Start()
    {

    }

    /// <summary> 数据对象 </summary>
    public GameSetting Data { get; private set; }
    /// <summary> 更新数据 </summary>
    public void UpdateGame(GameSetting data)
    {
        this.Data = data;
        TextName.text = data.name;
        RawimgIcon.texture = GameIconCache.GetIcon(data.id);
        GoDouble.SetActive(data.doubleplayer);
        GoCloud.SetActive(!string.IsNullOrEmpty(data.gameData));
    }

    /// <summary> 是否选中 </summary>
    public bool Selected
    {
        get => selected;
        set
        {
            // Repeated assignment of the same value must not resubscribe or restart the video.
            if (selected == value)
            {
                return;
            }
            selected = value;
            GoSelected.SetActive(value);

            // 为了保证游戏视频只播放有限的视频，在游戏视频开始播放时替换游戏图片，而不是选中时
            GameVideoPlayer.Instance.OnGameVideoStarted -= OnGameVideoStarted;
            if (value)
            {
                GameVideoPlayer.Instance.OnGameVideoStarted += OnGameVideoStarted;
                // The video texture is shown only once OnGameVideoStarted reports this item's id,
                // so the icon stays until playback begins.
                GameVideoPlayer.Instance.PlayGameVideo(Data.id);
            }
            else
            {
                RawimgVideo.texture = null;
                RawimgVideo.gameObject.SetActive(false);
            }
        }
    }

    private void OnDisable()
    {
        // Hiding and unsubscribing here stops a disabled item from reacting to later starts on the
        // shared player; it is no longer selected, so selecting it again replays the video.
        selected = false;
        GoSelected.SetActive(false);
        RawimgVideo.texture = null;
        RawimgVideo.gameObject.SetActive(false);
        GameVideoPlayer.Instance.OnGameVideoStarted -= OnGameVideoStarted;
    }

    private void OnGameVideoStarted(int gameId)
    {
        // The shared player notifies every subscriber; only the item whose id matches displays the
        // texture.
        if (Data == null || Data.id != gameId)
            return;
        RawimgVideo.texture = GameVideoPlayer.Instance.VideoRenderTexture;
        RawimgVideo.gameObject.SetActive(true);
    }
}
