/*
 * While enabled, the camera clears to solid black and the lobby window becomes layered with colour
 * key 0, which is RGB black, so black pixels are drawn transparent. OnEnable saves the camera's
 * clear flags, background colour and the window's extended style. OnDisable restores them, so
 * OnDisable depends on the values stored by the last OnEnable.
 */
using UnityEngine;

// 透明窗口:相机清屏为黑色,窗口以黑色为透明色
public class TransparencyCamera : MonoBehaviour
{
    private Camera cam;
    private CameraClearFlags clearFlags;
    private Color backgroundColor;
    private int exStyle;

    private void OnEnable()
    {
        cam = GetComponent<Camera>();
        clearFlags = cam.clearFlags;
        backgroundColor = cam.backgroundColor;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = Color.black;

        exStyle = ScreenHelper.GetWindowLong(ScreenHelper.Handle, ScreenHelper.GWL_EXSTYLE);
        ScreenHelper.SetWindowLong(ScreenHelper.Handle, ScreenHelper.GWL_EXSTYLE, exStyle | ScreenHelper.WS_EX_LAYERED);
        ScreenHelper.SetLayeredWindowAttributes(ScreenHelper.Handle, 0, 0, ScreenHelper.LWA_COLORKEY);
    }

    private void OnDisable()
    {
        ScreenHelper.SetWindowLong(ScreenHelper.Handle, ScreenHelper.GWL_EXSTYLE, exStyle);
        cam.clearFlags = clearFlags;
        cam.backgroundColor = backgroundColor;
    }
}
