/*
 * On Start, switches to fullscreen at the display's current resolution and then sets the static
 * Inited flag.
 */
using UnityEngine;

// 按屏幕自身分辨率全屏
public class ScreenSizeInit : MonoBehaviour
{
    public static bool Inited;

    private void Start()
    {
        Resolution resolution = Screen.currentResolution;
        Screen.SetResolution(resolution.width, resolution.height, true);
        Inited = true;
    }
}
