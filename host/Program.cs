/*
 * Builds the whole lobby scene in code and then hands control to PlayerLoop.Run. Build creates
 * each root object inactive and attaches its components and child objects. It wires the references
 * that UIGameCenter, GameIdleVideoPlayer, GameItem and SceneLoading read, then switches the roots
 * on in creation order. Because of this, no component's Awake or OnEnable runs until the whole
 * hierarchy and its references exist. Child objects that must start hidden are switched off one by
 * one, so they stay off after their root is activated.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

// 启动: 在代码中搭建大厅场景, 然后运行帧循环
public static class Lobby
{
    public static void Main(string[] args)
    {
        // Build must finish before the frame loop starts, because every root stays inactive until
        // Build's last loop.
        Build();
        PlayerLoop.Run();
    }

    /// <summary> 搭建大厅场景; 根节点按顺序激活, 提供Instance的对象在读取者之前 </summary>
    public static void Build()
    {
        var roots = new List<GameObject>();
        // A root is deactivated before any component is added, so those components' Awake and
        // OnEnable wait for the final activation loop. Children join a hierarchy that is already
        // inactive, so they wait too.
        GameObject Add(string name, GameObject parent, params Type[] types)
        {
            var go = new GameObject(name);
            if (parent == null)
            {
                go.SetActive(false);
                roots.Add(go);
            }
            else
            {
                go.transform.SetParent(parent.transform);
            }
            foreach (Type type in types)
            {
                go.AddComponent(type);
            }
            return go;
        }
        // Clears activeSelf on a child, so it stays off when its root is activated later.
        GameObject Hidden(GameObject go)
        {
            go.SetActive(false);
            return go;
        }
        Text AddText(string name, GameObject parent) => Add(name, parent, typeof(Text)).GetComponent<Text>();
        RawImage AddRaw(string name, GameObject parent) => Add(name, parent, typeof(RawImage)).GetComponent<RawImage>();

        Add("GameVideoPlayer", null, typeof(VideoPlayer), typeof(GameVideoPlayer));
        var idle = Add("GameIdleVideoPlayer", null, typeof(Canvas), typeof(VideoPlayer), typeof(Image), typeof(GameIdleVideoPlayer)).GetComponent<GameIdleVideoPlayer>();
        AddRaw("RawImage", idle.gameObject);
        idle.GoQrcode = Add("GoQrcode", idle.gameObject);
        idle.QRCode = Add("QRCode", idle.GoQrcode, typeof(RawImage), typeof(QRCodeGenerator)).GetComponent<QRCodeGenerator>();
        idle.TextDeviceId = AddText("TextDeviceId", idle.gameObject);
        Add("HttpRequest", null, typeof(HttpRequest));
        Add("CheckUpdate", null, typeof(CheckUpdate));
        Add("ChargeSerialPort", null, typeof(ChargeSerialPort));
        // Creates a one-channel clip of 44100 samples at 44100 Hz (one second) named "hint", so
        // AudioPlayer.playSound("hint") finds a match in Clips.
        Add("AudioPlayer", null, typeof(AudioSource), typeof(AudioPlayer)).GetComponent<AudioPlayer>().Clips.Add(AudioClip.Create("hint", 44100, 1, 44100, false));
        Add("AssetsGC", null, typeof(AssetsGC));
        Add("ScreenSizeInit", null, typeof(ScreenSizeInit));
        Add("TestRuntime", null, typeof(TestRuntime));
        var camera = Add("Main Camera", null, typeof(Camera), typeof(TransparencyCamera));
        camera.tag = "MainCamera";
        // This is disabled while its root is still inactive, so activating the camera does not run
        // OnEnable. The window keeps its normal style until something enables this component.
        camera.GetComponent<TransparencyCamera>().enabled = false;
        // HelpCanvas is a separate root; GameHelp is placed under it, not under UIGameCenter.
        var helpCanvas = Add("HelpCanvas", null, typeof(Canvas));

        var canvas = Add("Canvas", null, typeof(Canvas));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920, 1080);
        var ui = Add("UIGameCenter", canvas).AddComponent<UIGameCenter>();
        ((RectTransform)ui.transform).sizeDelta = new Vector2(1920, 1080);
        GameObject root = ui.gameObject;
        var background = Add("Background", root, typeof(Image));
        // The background gets a blank 1280x720 texture with its pivot at the centre, and
        // BgUniformFill is added after the sprite is set.
        background.GetComponent<Image>().sprite = Sprite.Create(new Texture2D(1280, 720), new Rect(0, 0, 1280, 720), new Vector2(0.5f, 0.5f));
        background.AddComponent<BgUniformFill>();
        ui.GameInfo = Hidden(Add("GameInfo", root));
        ui.GameLoading = Hidden(Add("GameLoading", root));
        ui.GameHelp = Hidden(Add("GameHelp", helpCanvas));
        ui.GameShutdown = Hidden(Add("GameShutdown", root));
        ui.VideoBg = Add("VideoBg", root, typeof(VideoPlayer)).GetComponent<VideoPlayer>();
        ui.TextDate = AddText("TextDate", root);
        ui.TextSystemTime = AddText("TextSystemTime", root);
        ui.RawimageContact = AddRaw("RawimageContact", root);
        ui.RawimageLogo = AddRaw("RawimageLogo", root);
        Hidden(ui.RawimageLogo.gameObject);
        ui.TextVersion = AddText("TextVersion", root);
        ui.TextStatus = AddText("TextStatus", root);
        ui.TextLogoutCountdown = AddText("TextLogoutCountdown", root);
        Hidden(ui.TextLogoutCountdown.gameObject);
        ui.GoOffline = Hidden(Add("GoOffline", root));
        ui.TextDeviceId = AddText("TextDeviceId", root);
        ui.BtnTestAddTime = Hidden(Add("BtnTestAddTime", root, typeof(Button))).GetComponent<Button>();
        ui.GoPlayerInfo = Add("GoPlayerInfo", root);
        ui.TextPlayerName = AddText("TextPlayerName", ui.GoPlayerInfo);
        ui.RawimageHead = AddRaw("RawimageHead", ui.GoPlayerInfo);
        ui.GoLoginTip = Add("GoLoginTip", root);
        ui.QrCode = Add("QrCode", ui.GoLoginTip, typeof(RawImage), typeof(QRCodeGenerator)).GetComponent<QRCodeGenerator>();
        ui.TextRemainsTime = AddText("TextRemainsTime", root);

        var tabs = Add("TabBar", root, typeof(ToggleGroup));
        ui.ToggleRecomment = Add("ToggleRecomment", tabs, typeof(Toggle)).GetComponent<Toggle>();
        ui.ToggleOther = Add("ToggleOther", tabs, typeof(Toggle)).GetComponent<Toggle>();
        // Both tabs join the TabBar's ToggleGroup, and each gets a Label text child.
        foreach (Toggle toggle in new[] { ui.ToggleRecomment, ui.ToggleOther })
        {
            toggle.group = tabs.GetComponent<ToggleGroup>();
            AddText("Label", toggle.gameObject);
        }
        // The recommended tab starts selected within the group.
        ui.ToggleRecomment.isOn = true;

        ui.ScrollViewList = Add("ScrollViewList", root, typeof(ScrollRect)).GetComponent<ScrollRect>();
        ui.ScrollViewList.viewport = (RectTransform)Add("Viewport", ui.ScrollViewList.gameObject).transform;
        ui.ScrollViewList.viewport.sizeDelta = new Vector2(1600, 700);
        ui.ScrollViewList.content = (RectTransform)Add("Content", ui.ScrollViewList.viewport.gameObject, typeof(GridLayoutGroup)).transform;
        // A single GameItem, tagged "Target", is the only entry of GameItems.
        var item = Add("GameItem", ui.ScrollViewList.content.gameObject, typeof(GameItem)).GetComponent<GameItem>();
        item.tag = "Target";
        item.GoDouble = Add("GoDouble", item.gameObject);
        item.GoCloud = Add("GoCloud", item.gameObject);
        item.RawimgIcon = AddRaw("RawimgIcon", item.gameObject);
        item.RawimgVideo = AddRaw("RawimgVideo", item.gameObject);
        Hidden(item.RawimgVideo.gameObject);
        item.GoSelected = Add("GoSelected", item.gameObject);
        item.TextName = AddText("TextName", item.gameObject);
        ui.GameItems = new[] { item };

        var loading = Add("SceneLoading", null).AddComponent<SceneLoading>();
        loading.HBD = Add("HBD", loading.gameObject).transform;
        loading.Destination = Add("Destination", loading.gameObject).transform;
        // Destination sits 800 units along x from SceneLoading's own origin; HBD stays at that
        // origin.
        loading.Destination.localPosition = new Vector3(800, 0, 0);

        // Each SetActive(true) runs Awake and OnEnable for that root's active objects at once. A
        // root listed earlier therefore has its static instance set before the Awake or OnEnable
        // of later roots reads it. Start on all of them runs after this loop.
        foreach (GameObject go in roots)
        {
            go.SetActive(true);
        }
    }
}
