/*
 * Wraps user32 calls that act on the lobby window: keeping it topmost, showing and hiding it,
 * focusing it, saving and restoring the cursor, and pressing the volume keys. All window calls use
 * one handle, taken from GetActiveWindow on first use and then cached. That first use must happen
 * while the lobby window is active. GetCursorPosition and SetCursorPosition share one stored
 * point, so Get must come first; otherwise Set moves the cursor to (0, 0). The layered-window
 * constants and window-long calls are public for TransparencyCamera.
 */
using System;
using System.Runtime.InteropServices;

// 大厅窗口控制(user32)
public static class ScreenHelper
{
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_LAYERED = 0x80000;
    public const uint LWA_COLORKEY = 0x1;

    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;
    private const uint SWP_NOSIZE = 0x1;
    private const uint SWP_NOMOVE = 0x2;
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    private const byte VK_VOLUME_DOWN = 0xAE;
    private const byte VK_VOLUME_UP = 0xAF;
    private const uint KEYEVENTF_KEYUP = 0x2;

    private struct POINT
    {
        public int x;
        public int y;
    }

    private static IntPtr handle;
    /// <summary>
    /// Cursor position saved by GetCursorPosition; it starts at (0, 0).
    /// </summary>
    private static POINT cursor;

    /// <summary> 大厅窗口句柄,首次使用时取当前活动窗口 </summary>
    public static IntPtr Handle
    {
        get
        {
            // Only a non-zero handle is cached; if GetActiveWindow returns zero, the next access
            // asks again.
            if (handle == IntPtr.Zero)
            {
                handle = GetActiveWindow();
            }
            return handle;
        }
    }

    public static void SetTopMost()
    {
        // HWND_TOPMOST with SWP_NOMOVE and SWP_NOSIZE changes only the z-order; the four zero
        // coordinates are ignored.
        SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
    }

    public static void ShowWindow()
    {
        ShowWindow(Handle, SW_SHOW);
    }

    public static void HideWindow()
    {
        ShowWindow(Handle, SW_HIDE);
    }

    public static void FocusWindow()
    {
        SetForegroundWindow(Handle);
        // Brings the window to the foreground, then makes it the active window, then gives it
        // keyboard focus.
        SetActiveWindow(Handle);
        SetFocus(Handle);
    }

    public static void GetCursorPosition()
    {
        GetCursorPos(out cursor);
    }

    public static void SetCursorPosition()
    {
        SetCursorPos(cursor.x, cursor.y);
    }

    public static void VolumeUp()
    {
        PressKey(VK_VOLUME_UP);
    }

    public static void VolumeDown()
    {
        PressKey(VK_VOLUME_DOWN);
    }

    private static void PressKey(byte key)
    {
        // A key-down followed by a key-up makes one press. Windows handles the volume keys, so
        // each call changes the system volume by one step.
        keybd_event(key, 0, 0, UIntPtr.Zero);
        keybd_event(key, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
    }

    /// <summary>
    /// The W entry points are bound with the Unicode character set, which the ExactSpelling names
    /// need.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr SetActiveWindow(IntPtr hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr SetFocus(IntPtr hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW", ExactSpelling = true)]
    public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", ExactSpelling = true)]
    public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint crKey, byte bAlpha, uint dwFlags);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern IntPtr GetActiveWindow();

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool SetCursorPos(int X, int Y);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
}
