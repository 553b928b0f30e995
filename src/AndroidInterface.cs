/*
 * Routes tip text to the log and quits the application on request.
 */
using UnityEngine;

public static class AndroidInterface {
    public static void ShowTip(string text) {
        Log.Instance.Info(text);
    }

    public static void Quit() {
        Application.Quit();
    }
}
