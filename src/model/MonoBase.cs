/*
 * Ties UI listener hooks to Unity's lifecycle: AddUIListener runs in Awake and RemoveUIListener
 * runs in OnDestroy.
 */
using UnityEngine;

public class MonoBase : MonoBehaviour
{
    protected virtual void Awake()
    {
        AddUIListener();
    }

    protected virtual void AddUIListener()
    {
    }

    protected virtual void RemoveUIListener()
    {
    }

    protected virtual void OnDestroy()
    {
        RemoveUIListener();
    }
}
