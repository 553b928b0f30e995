/*
 * Ends the application after a random 1800 to 3599 seconds, showing a tip at the start and another
 * one three seconds before quitting. The object survives scene loads, and disabling or destroying
 * it quits at once. IsQuiting keeps AndroidInterface.Quit from being called more than once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TestRuntime : MonoBehaviour {
    bool IsQuiting;
    void Start() {
        int time = Random.Range(1800, 3600);
        StartCoroutine(AutoQuit(time));
        DontDestroyOnLoad(gameObject);
    }

    IEnumerator AutoQuit(float delay) {
        AndroidInterface.ShowTip("进入临时授权");
        yield return new WaitForSeconds(delay);
        AndroidInterface.ShowTip("临时授权结束,即将退出程序");
        yield return new WaitForSeconds(3f);
        IsQuiting = true;
        AndroidInterface.Quit();
    }

    private void OnDisable() {
        if (IsQuiting) {
            return;
        }
        IsQuiting = true;
        AndroidInterface.Quit();
    }

    private void OnDestroy() {
        if (IsQuiting) {
            return;
        }
        IsQuiting = true;
        AndroidInterface.Quit();
    }
}
