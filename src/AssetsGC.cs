/*
 * Releases loaded sprites, audio clips and registered GameObjects when the GAME_GC message reaches
 * UpdateData. It also asks Unity to unload unused assets and run a garbage collection when the
 * component is destroyed. Objects are registered through AddGcAsset or AddGcAssets. Gc destroys
 * them once and then sets the list to null, so any later registration is silently ignored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AssetsGC : ModelMessageCarer {
    private List<GameObject> ExtralGcAssetsList = new List<GameObject>();
    private Sprite[] LoadedSprites;
    private AudioClip[] LoadedAudios;
    void Start() {

    }

    /// <summary>
    /// The first asset is appended even when null, because Gc skips null entries. With no extra
    /// arguments, more is an empty array; it is null only when an explicit null array is passed.
    /// </summary>
    public void AddGcAsset(GameObject asset, params GameObject[] more) {
        if (ExtralGcAssetsList == null) {
            return;
        }
        ExtralGcAssetsList.Add(asset);
        if (more != null && more.Length > 0) {
            ExtralGcAssetsList.AddRange(more);
        }
    }

    public void AddGcAssets(GameObject[] assets) {
        if (ExtralGcAssetsList == null) {
            return;
        }
        ExtralGcAssetsList.AddRange(assets);
    }

    public override string[] CareMessages {
        get {
            return new string[] { "GAME_GC" };
        }
    }

    public override void UpdateData(string type) {
        switch (type) {
            case "GAME_GC":
                Gc();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Each holder is nulled after its contents are released, so a second GAME_GC finds nothing
    /// left to unload or destroy.
    /// </summary>
    void Gc() {
        if (LoadedSprites != null) {
            for (int i = 0, len = LoadedSprites.Length; i < len; i++) {
                if (LoadedSprites[i] != null) {
                    Resources.UnloadAsset(LoadedSprites[i]);
                }
            }
            LoadedSprites = null;
        }

        if (LoadedAudios != null) {
            for (int i = 0, len = LoadedAudios.Length; i < len; i++) {
                if (LoadedAudios[i] != null) {
                    Resources.UnloadAsset(LoadedAudios[i]);
                }
            }
            LoadedAudios = null;

        }

        if (ExtralGcAssetsList != null) {
            for (int i = 0, count = ExtralGcAssetsList.Count; i < count; i++) {
                if (ExtralGcAssetsList[i] != null) {
                    GameObject.DestroyImmediate(ExtralGcAssetsList[i]);
                }
            }
            ExtralGcAssetsList.Clear();
            ExtralGcAssetsList = null;
        }
    }

    protected void OnDestroy() {
        Resources.UnloadUnusedAssets();
        System.GC.Collect();
    }
}
