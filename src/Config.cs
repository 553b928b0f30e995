/*
 * Builds the locations of the game settings file, the launch configuration file and the log
 * directory, all inside the user's roaming application-data folder under APP_FOLDER. Each path is
 * rebuilt on every property read. APP_FOLDER's static initializer runs before any of these static
 * getters first uses it.
 */
using System;
using System.IO;
using UnityEngine;

public class Config {
    #region 来源数据
    /// <summary>
    /// 游戏配置文件
    /// </summary>
    public const string GAME_SETTING_FILE_NAME = "config_setting.json";
    public static string GAME_SETTING_PATH {
        get {
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), APP_FOLDER, GAME_SETTING_FILE_NAME);
        }
    }

    /// <summary>
    /// 启动配置文件
    /// </summary>
    public const string PLAY_CONFIG_FILE_NAME = "config_play.json";
    public static string PLAY_CONFIG_PATH {
        get {
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), APP_FOLDER, PLAY_CONFIG_FILE_NAME);
        }
    }

    /// <summary>
    /// 游戏名
    /// </summary>
    public static readonly string APP_FOLDER = "bullfight";
    #endregion

    #region LOCAL
    /// <summary>
    /// 获取串口参数，包括串口分配，一代读卡器，二代读卡器，规避，充电开关
    /// </summary>
    public static readonly string PORT_CONFIG_JSON_FILE_NAME = "port.json";
    /// <summary>
    /// This names a directory, not a file, and nothing here creates it.
    /// </summary>
    public static string PAY_COIN_LOG_PATH {
        get {
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), APP_FOLDER, "log");
        }
    }
    #endregion
}
