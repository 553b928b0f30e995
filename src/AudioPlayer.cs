/*
 * Plays a clip from Clips, matched by name, once through this object's AudioSource; Awake stores
 * the latest instance in the static field.
 */
using System.Collections.Generic;
using UnityEngine;

// 音效播放
public class AudioPlayer : MonoBehaviour
{
    public static AudioPlayer instance;

    public List<AudioClip> Clips = new List<AudioClip>();

    private void Awake()
    {
        instance = this;
    }

    public void playSound(string name)
    {
        GetComponent<AudioSource>().PlayOneShot(Clips.Find(clip => clip.name == name));
    }
}
