// Stand-in for the Unity engine's player: runs the frames, and in Run() takes commands on stdin.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();

        /// <summary> One frame: Start, Update, the engine's own per-frame work, coroutines, then destruction and quit. </summary>
        public static void Tick(float deltaTime)
        {
            Time.frameCount++;
            // deltaTime is used as given, with no cap; Unity limits it to Time.maximumDeltaTime.
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // realtimeSinceStartup advances by each tick's deltaTime, so ticks with a chosen step
            // move it just as they move Time.time; in Unity it follows the wall clock whatever the
            // frames do.
            Time.realtimeSinceStartup += deltaTime;
            Input.BeginFrame();
            foreach (Behaviour b in behaviours.ToList())
            {
                if (b.live && !b.startCalled)
                {
                    b.startCalled = true;
                    b.Call("Start");
                }
            }
            foreach (Behaviour b in behaviours.ToList())
                if (b.live && b.startCalled)
                    b.Call("Update");
            DG.Tweening.Tween.UpdateAll();
            foreach (Coroutine c in coroutines.ToList())
                if (!c.done && c.Ready)
                    c.Step();
            coroutines.RemoveAll(c => c.done);
            foreach (Object o in pendingDestroy.ToList())
                Object.DestroyImmediate(o);
            pendingDestroy.Clear();
            behaviours.RemoveAll(b => b.destroyed);
            if (Application.quitRequested && !Application.HasQuit)
                Quit();
        }

        static void Quit()
        {
            Application.HasQuit = true;
            foreach (Behaviour b in behaviours.ToList())
                b.Call("OnApplicationQuit");
            foreach (GameObject go in objects.Where(o => o.transform.parent == null).ToList())
                go.DestroyTree();
        }

        /// <summary> Destroys every object and starts the clock again (tests). </summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.Where(o => o.transform.parent == null).ToList())
                go.DestroyTree();
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            DG.Tweening.Tween.all.Clear();
            Time.time = Time.realtimeSinceStartup = Time.deltaTime = 0;
            Application.quitRequested = Application.HasQuit = false;
        }

        /// <summary> Ticks in real time and reads key, axis, click, send, dump and quit lines on stdin. </summary>
        public static void Run()
        {
            var lines = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    lines.Enqueue(line);
            }) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!Application.HasQuit)
            {
                while (lines.TryDequeue(out string line))
                    Command(line);
                double now = clock.Elapsed.TotalSeconds;
                Tick((float)(now - last));
                last = now;
                Thread.Sleep(16);
            }
            Console.Out.Flush();
            Environment.Exit(0);
        }

        public static void Command(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            try
            {
                switch (words[0])
                {
                    case "key":
                        Input.SetKeyDown(Enum.Parse<KeyCode>(words[1]));
                        break;
                    case "axis":
                        Input.SetAxis(words[1], float.Parse(words[2]));
                        break;
                    case "click":
                        Click(words[1], words.Length > 2 ? int.Parse(words[2]) : 0);
                        break;
                    case "send":
                        GameObject.Find(words[1]).SendMessage(words[2]);
                        break;
                    case "dump":
                        Console.Write(Dump());
                        break;
                    case "quit":
                        Application.Quit();
                        break;
                    default:
                        Console.WriteLine("unknown command: " + line);
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(line + ": " + e.Message);
            }
        }

        /// <summary> A pointer click on the n-th active object of that name, sent to the nearest click handler from it up. </summary>
        public static void Click(string name, int index = 0)
        {
            GameObject target = objects.Where(o => o.name == name && o.activeInHierarchy).ElementAt(index);
            var data = new PointerEventData { pointerCurrentRaycast = new RaycastResult { gameObject = target } };
            for (Transform t = target.transform; t != null; t = t.parent)
            {
                var handler = t.gameObject.components.OfType<IPointerClickHandler>().FirstOrDefault(h => ((Behaviour)h).isActiveAndEnabled);
                if (handler != null)
                {
                    handler.OnPointerClick(data);
                    return;
                }
            }
        }

        /// <summary> The screen: each active object under an enabled Canvas, with its Text, RawImage size and Toggle state. </summary>
        public static string Dump()
        {
            var sb = new System.Text.StringBuilder();
            foreach (GameObject root in objects.Where(o => o.transform.parent == null && o.activeSelf && o.GetComponent<Canvas>() is Canvas c && c.enabled))
                Dump(root, 0, sb);
            return sb.ToString();
        }

        static void Dump(GameObject go, int depth, System.Text.StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(go.name);
            if (go.GetComponent<Text>() is Text text)
                sb.Append(" text=\"").Append(text.text).Append('"');
            if (go.GetComponent<RawImage>() is RawImage raw)
                sb.Append(" raw=").Append(raw.texture == null ? "none" : raw.texture.width + "x" + raw.texture.height);
            if (go.GetComponent<Toggle>() is Toggle toggle)
                sb.Append(toggle.isOn ? " on" : " off");
            sb.AppendLine();
            foreach (Transform child in go.transform.children)
                if (child.gameObject.activeSelf)
                    Dump(child.gameObject, depth + 1, sb);
        }
    }
}
