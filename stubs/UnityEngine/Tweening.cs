// Stand-in for DG.Tweening: a tween moves its transform over the frames.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public enum Ease { Unset, Linear, OutQuad }
    public delegate void TweenCallback();

    public class Tween
    {
        internal static readonly List<Tween> all = new List<Tween>();
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;
        internal Transform target;
        internal Vector3 from, to;
        internal float duration, elapsed;

        internal static void UpdateAll()
        {
            foreach (Tween t in all.ToArray())
            {
                t.elapsed += Time.deltaTime;
                float k = t.duration <= 0 ? 1 : Mathf.Clamp01(t.elapsed / t.duration);
                if (t.target != null)
                    t.target.position = Vector3.Lerp(t.from, t.to, t.ease == Ease.Linear ? k : k * (2 - k));
                if (k >= 1)
                {
                    all.Remove(t);
                    t.onComplete?.Invoke();
                }
            }
        }
    }

    public class Tweener : Tween { }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            var t = new Tweener { target = target, from = target.position, to = endValue, duration = duration };
            Tween.all.Add(t);
            return t;
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }
    }
}
