/*
 * Compare picks the remote files whose path and hash pair is absent from the local list.
 * DoUpdateVersion runs UpdateVersion on CheckUpdate.Instance. That coroutine downloads one zip per
 * file into persistentDataPath/Update/<version>, extracts each zip beside itself and copies the
 * results into the install folder. It then merges the entries into streamingAssets/hash.json and
 * deletes the download folder. Progress and state are reported through the static events. Any
 * failure logs, clears Updating, raises onUpdateError and ends the coroutine, so later phases
 * never run after a failed step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

public class UpdateFileConfig {
    public string path;
    public string hash;
    public long size;
}

public enum UpdateMode {
    lazyUpdate,
    forceUpdate,
    testUpdate
}

public enum UpdateState {
    none,
    download,
    unzip,
    update,
    complete
}

public static class UpdateUtil {
    public static event Action<string> onUpdateError;
    public static event Action<float, ulong> onDownloadProgress;
    public static event Action<int, int> onUpdateProgress;
    public static event Action<UpdateState> onUpdateState;

    public static string CurrentVersion {
        get {
            return Application.version;
        }
    }

    public static bool Updating {
        get; private set;
    }

    /// <summary>
    /// Remote files missing from local, or present with another hash, are returned, and files only
    /// in local are ignored. For example, local {a,h1} with remote {a,h2},{b,h3} returns both
    /// remote entries.
    /// </summary>
    public static List<UpdateFileConfig> Compare(UpdateFileConfig[] local, UpdateFileConfig[] remote) {
        var diffs = new List<UpdateFileConfig>();
        foreach (var file in remote) {
            if (!Array.Exists(local, f => f.path == file.path && f.hash == file.hash)) {
                diffs.Add(file);
            }
        }
        return diffs;
    }

    public static string GetDownloadLocalSaveDirectory(string version) {
        return Path.Combine(Application.persistentDataPath, "Update", version);
    }

    public static string GetDownloadProgressText(float progress, ulong downloadBytes) {
        // For example, progress 0.456 and 5242880 bytes give "downloading:46% 5.00M".
        return string.Format("downloading:{0}% {1}M", (progress * 100).ToString("f0"), (downloadBytes / 1024f / 1024).ToString("f2"));
    }

    public static void DoUpdateVersion(string version, string baseUrl, List<UpdateFileConfig> diffs) {
        // Updating stays true until the coroutine completes or Fail runs.
        Updating = true;
        CheckUpdate.Instance.StartCoroutine(UpdateVersion(version, baseUrl, diffs));
    }

    // {path}.zip holds one entry: the file itself, named by its file name.
    static IEnumerator UpdateVersion(string version, string baseUrl, List<UpdateFileConfig> diffs) {
        var dir = GetDownloadLocalSaveDirectory(version);
        // Files are installed relative to the parent of Application.dataPath.
        var installDir = Directory.GetParent(Application.dataPath).FullName;
        long totalBytes = 0, doneBytes = 0;
        // The total uses the sizes from the config, and progress advances a whole file at a time
        // after each download finishes.
        diffs.ForEach(f => totalBytes += f.size);
        SetState(UpdateState.download);
        foreach (var file in diffs) {
            var zipPath = Path.Combine(dir, file.path + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
            var request = UnityWebRequest.Get(baseUrl + "/" + file.path + ".zip");
            request.downloadHandler = new DownloadHandlerFile(zipPath);
            yield return request.SendWebRequest();
            var error = request.result == UnityWebRequest.Result.Success ? null : request.error;
            request.Dispose();
            if (error != null) {
                Fail("download " + file.path + " fail:" + error);
                yield break;
            }
            doneBytes += file.size;
            if (onDownloadProgress != null) {
                // With sizes 100 and 300, the reports are 0.25 and then 1.0. If every size is 0,
                // each report is 1.
                onDownloadProgress(totalBytes > 0 ? doneBytes * 1f / totalBytes : 1f, (ulong)doneBytes);
            }
        }
        SetState(UpdateState.unzip);
        for (int i = 0; i < diffs.Count; i++) {
            var path = Path.Combine(dir, diffs[i].path);
            if (!Try(() => {
                using (var zip = ZipFile.OpenRead(path + ".zip")) {
                    // The entry is looked up by the file's name alone and extracted beside its
                    // zip, overwriting any earlier copy. A missing entry makes GetEntry return
                    // null, and the exception ends in Fail through Try.
                    zip.GetEntry(Path.GetFileName(path)).ExtractToFile(path, true);
                }
            })) {
                yield break;
            }
            // The first argument is the zero-based index of the finished file, so 3 files report
            // 0, 1 and 2 of 3.
            Progress(i, diffs.Count);
            yield return null;
        }
        SetState(UpdateState.update);
        for (int i = 0; i < diffs.Count; i++) {
            var from = Path.Combine(dir, diffs[i].path);
            var to = Path.Combine(installDir, diffs[i].path);
            if (!Try(() => {
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                // Existing installed files are overwritten.
                File.Copy(from, to, true);
            })) {
                yield break;
            }
            Progress(i, diffs.Count);
            yield return null;
        }
        if (!Try(() => {
            var hashPath = Path.Combine(Application.streamingAssetsPath, "hash.json");
            var list = JsonConvert.DeserializeObject<List<UpdateFileConfig>>(File.ReadAllText(hashPath));
            // Entries for updated paths are replaced by the new ones and all other entries are
            // kept. The download folder is deleted only after hash.json is written.
            list.RemoveAll(f => diffs.Exists(d => d.path == f.path));
            list.AddRange(diffs);
            File.WriteAllText(hashPath, JsonConvert.SerializeObject(list, Formatting.Indented));
            Directory.Delete(dir, true);
        })) {
            yield break;
        }
        Updating = false;
        SetState(UpdateState.complete);
    }

    /// <summary>
    /// Catches any exception from a step, reports it through Fail and returns false, so the caller
    /// can stop with yield break.
    /// </summary>
    static bool Try(Action step) {
        try {
            step();
            return true;
        } catch (Exception ex) {
            Fail(ex.Message);
            return false;
        }
    }

    static void Progress(int current, int total) {
        if (onUpdateProgress != null) {
            onUpdateProgress(current, total);
        }
    }

    static void SetState(UpdateState state) {
        if (onUpdateState != null) {
            onUpdateState(state);
        }
    }

    static void Fail(string message) {
        Log.Instance.Info("更新失败:" + message);
        // Updating is cleared before onUpdateError runs, so a handler sees the update as already
        // stopped.
        Updating = false;
        if (onUpdateError != null) {
            onUpdateError(message);
        }
    }
}
