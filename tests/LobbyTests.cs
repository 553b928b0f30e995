/*
 * Checks the lobby's game list from end to end. An icon and a video file go into the resource
 * folder, the scene is built, and its dump is searched for the tabs and games it shows. Input then
 * moves and clicks the selection, a joystick button switches the list, and a quit command ends the
 * app.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LobbyTests : LobbyTest
{
    [Fact]
    public void TabsListsAndSelectionFollowInput()
    {
        string dump;
        // Image bytes for the icon file 1.jpg; the dump later reports the icon's texture as 1x1.
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGP4DwQACfsD/fteaysAAAAASUVORK5CYII=");
        File.WriteAllBytes(Path.Combine(Dir, "GameRes", "1.jpg"), png);
        File.WriteAllText(Path.Combine(Dir, "GameRes", "2.mp4"), "");
        Start();
        Frames(5);
        Assert.Contains("RawimgIcon raw=1x1", dump = PlayerLoop.Dump());
        foreach (string tab in new[] { "推荐游戏", "角色扮演", "体育竞技", "休闲娱乐", "驾驶竞技", "格斗游戏", "冒险解密", "恐怖游戏", "亲子寻宝" })
            Assert.Contains("text=\"" + tab + "\"", dump);
        Assert.Contains("龙之谷传说", dump);
        Assert.Contains("街头篮球", dump);
        Assert.DoesNotContain("水果忍者", dump);

        // One frame of right input moves the selection from the first item to its clone. The axis
        // is zeroed before the next frame so the selection moves only once.
        Input.SetAxis("Horizontal", 1);
        Frames(1);
        Input.SetAxis("Horizontal", 0);
        Assert.False(Find<GameItem>("GameItem").Selected);
        Assert.True(Find<GameItem>("GameItem(Clone)").Selected);
        Assert.Null(GameObject.Find("RawimgVideo"));
        // The video object appears only on the frame after the selection changes. It survives the
        // item being deactivated and reactivated.
        Frames(1);
        Assert.NotNull(GameObject.Find("RawimgVideo"));
        GameItem clone = Find<GameItem>("GameItem(Clone)");
        clone.gameObject.SetActive(false);
        clone.gameObject.SetActive(true);
        clone.Selected = true;
        Frames(1);
        Assert.NotNull(GameObject.Find("RawimgVideo"));
        PlayerLoop.Click("GameItem");
        Assert.True(Find<GameItem>("GameItem").Selected);

        // Joystick button 5 turns on ToggleOther, whose list keeps 龙之谷传说 but drops 街头篮球.
        Input.SetKeyDown(KeyCode.JoystickButton5);
        Frames(1);
        dump = PlayerLoop.Dump();
        Assert.Contains("ToggleOther on", dump);
        Assert.Contains("龙之谷传说", dump);
        Assert.DoesNotContain("街头篮球", dump);

        // The quit command takes effect on the next frame, and that frame's console output must
        // include the charging-port disconnect message.
        PlayerLoop.Command("quit");
        string log = Capture(() => Frames(1));
        Assert.True(Application.HasQuit);
        Assert.Contains("断开充电端口", log);
    }
}
