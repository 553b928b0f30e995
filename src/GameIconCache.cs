/*
 * Loads game icon images from a resource folder into textures and keeps them in a static
 * dictionary keyed by game id, so each icon that decodes successfully is read from disk only once.
 * The folder comes from the device config's GameRes setting, with a fixed default path when that
 * setting is empty. Both video players build their .mp4 paths from the same folder.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// 缓存游戏Icon图片到内存
public class GameIconCache
{
    /// <summary>
    /// This dictionary has no locking, and no entry is ever removed from it.
    /// </summary>
    private static Dictionary<int, Texture2D> IconDict = new Dictionary<int, Texture2D>();

    public static string GameResPath
    {
        get
        {
            var device = CommonModel.getInstance().ReadSerialPortConfig();
            if (string.IsNullOrEmpty(device.GameRes))
            {
                return "D:/GameRes";
            }
            return device.GameRes;
        }
    }

    // 获取缓存中的游戏Icon图片
    public static Texture2D GetIcon(int gameId)
    {
        // 如果有就直接返回
        if (IconDict.ContainsKey(gameId))
        {
            return IconDict[gameId];
        }

        // A missing file, failed read or undecodable image is not cached, so later calls retry the
        // disk and return null meanwhile.
        string iconPath = Path.Combine(GameResPath, $"{gameId}.jpg");
        // 如果没有提前加载则需要从硬盘读取
        if (File.Exists(iconPath))
        {
            try
            {
                FileStream fileStream = new FileStream(iconPath, FileMode.Open, FileAccess.Read);
                fileStream.Seek(0, SeekOrigin.Begin);
                byte[] bytes = new byte[fileStream.Length];
                fileStream.Read(bytes, 0, bytes.Length);
                fileStream.Close();
                fileStream.Dispose();

                // The 384x216 size is only a starting value, because LoadImage resizes the texture
                // to the dimensions of the decoded image.
                Texture2D texture = new Texture2D(384, 216);
                if (!texture.LoadImage(bytes))
                {
                    return null;
                }
                IconDict[gameId] = texture;
                return texture;
            }
            catch (System.Exception ex)
            {
                Debug.Log(ex.Message + "\n" + ex.StackTrace);
            }
        }

        return null;
    }
}
