// Stand-in for the Unity engine: textures, sprites, sound, cameras, canvases and the video player, without rendering.
using System;
using System.IO;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Reads only the image's size here; Unity's LoadImage also fills the texture with the
        /// decoded pixels.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                width = image.Width;
                height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, Experimental.Rendering.GraphicsFormat format)
            => new RenderTexture { width = width, height = height };

        public static void ReleaseTemporary(RenderTexture temp) => temp.destroyed = true;
    }

    public static class GL
    {
        /// <summary>
        /// Does nothing here; Unity clears the active render target.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// The pivot is ignored here; Unity uses it to place the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public class AudioClip : Object
    {
        /// <summary>
        /// Holds only the name here; Unity creates a clip with the given samples, channels and
        /// frequency.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };
    }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// Prints the clip's name here; Unity plays the clip's sound.
        /// </summary>
        public void PlayOneShot(AudioClip clip) => Console.WriteLine("AudioSource: play " + clip.name);
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;

        public static Camera main => PlayerLoop.behaviours.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
    }

    public class Canvas : Behaviour { }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_UNorm = 8 }
}

namespace UnityEngine.Video
{
    /// <summary> Plays no picture: a url to an existing file starts a nominal 1920x1080 clip of ClipLength seconds. </summary>
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public const float ClipLength = 10;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public RenderTexture targetTexture;
        private string urlField;
        private bool starting;
        private float playTime;

        public uint width => 1920;
        public uint height => 1080;
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }

        public string url
        {
            get => urlField;
            set
            {
                urlField = value;
                isPlaying = false;
                starting = value != null && File.Exists(value.StartsWith("file://") ? value.Substring(7) : value);
            }
        }

        public void Play()
        {
            if (isPaused)
                isPaused = false;
            else if (!isPlaying)
                url = urlField;
        }

        public void Pause() => isPaused = isPlaying;

        void Update()
        {
            if (starting)
            {
                starting = false;
                isPlaying = true;
                isPaused = false;
                playTime = 0;
                started?.Invoke(this);
            }
            else if (isPlaying && !isPaused && (playTime += Time.deltaTime) >= ClipLength)
            {
                isPlaying = false;
                loopPointReached?.Invoke(this);
            }
        }
    }
}
