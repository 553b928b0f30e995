/*
 * Echoes each message to Unity's console and appends it, stamped HH:mm:ss.fff, to that day's
 * yyyy-MM-dd.log file.
 */
using System;
using System.IO;
using UnityEngine;

public class Log
{
    public static readonly Log Instance = new Log();

    // Today's file under Config.PAY_COIN_LOG_PATH.
    public string LogFilePath
    {
        get
        {
            return Path.Combine(Config.PAY_COIN_LOG_PATH, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        }
    }

    public void Info(string text)
    {
        Debug.Log(text);
        // Runs on every call; it does nothing once the folder exists, and the append needs the
        // folder.
        Directory.CreateDirectory(Config.PAY_COIN_LOG_PATH);
        File.AppendAllText(LogFilePath, DateTime.Now.ToString("HH:mm:ss.fff ") + text + Environment.NewLine);
    }
}
