/*
 * getInstance creates the shared instance together with a GameObject that survives scene loads.
 * That object's Ticker calls Tick each frame with the frame's deltaTime. setCountdown stores a
 * timer under a new id, and removeTimer drops it. Tick advances every timer, fires onTick each
 * time a full interval has passed, and handles expiry by either restarting or removing the timer.
 * Callbacks run inside Tick, so they may add or remove timers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace common
{
    // Countdowns ticked each frame by a behaviour created on first use.
    public class TimerUtils
    {
        private class Timer
        {
            public float duration;
            public float remains;
            public float interval;
            public float sinceTick;
            public int repeat;
            public Action onComplete;
            public Action<float> onTick;
        }

        private class Ticker : MonoBehaviour
        {
            public TimerUtils owner;

            void Update()
            {
                owner.Tick(Time.deltaTime);
            }
        }

        private static TimerUtils instance;
        private static Ticker ticker;
        private readonly Dictionary<int, Timer> timers = new Dictionary<int, Timer>();
        private int lastId;

        public static TimerUtils getInstance()
        {
            // A new instance whenever the ticker is gone (first use, or every object destroyed).
            if (ticker == null)
            {
                instance = new TimerUtils();
                ticker = new GameObject("TimerUtils").AddComponent<Ticker>();
                ticker.owner = instance;
                UnityEngine.Object.DontDestroyOnLoad(ticker.gameObject);
            }
            return instance;
        }

        // onTick gets the remaining seconds every tickInterval; the countdown runs repeat times.
        public int setCountdown(float duration, Action onComplete, Action<float> onTick, float tickInterval, int repeat)
        {
            // Ids start at 1 and only increase, so an id is never reused.
            timers[++lastId] = new Timer { duration = duration, remains = duration, interval = tickInterval, repeat = repeat, onComplete = onComplete, onTick = onTick };
            return lastId;
        }

        public void removeTimer(int id)
        {
            timers.Remove(id);
        }

        private void Tick(float deltaTime)
        {
            // Tick walks a snapshot of the ids. A timer added during this tick first runs next
            // frame, and one removed by an earlier callback is skipped.
            foreach (int id in new List<int>(timers.Keys))
            {
                Timer timer;
                if (!timers.TryGetValue(id, out timer))
                {
                    continue;
                }
                timer.remains -= deltaTime;
                timer.sinceTick += deltaTime;
                // At most one onTick fires per frame, and the leftover time is carried over. With
                // interval 1 and 0.6-second frames, sinceTick goes 0.6, then 1.2, which fires and
                // leaves 0.2. An interval of 0 or less fires every frame.
                if (timer.sinceTick >= timer.interval)
                {
                    timer.sinceTick -= timer.interval;
                    // The remaining time passed to onTick never goes below 0.
                    timer.onTick?.Invoke(Mathf.Max(0, timer.remains));
                }
                if (timer.remains <= 0)
                {
                    // With duration 5 and repeat 2, the first expiry leaves repeat at 1 and adds 5
                    // seconds to whatever time is left, carrying the overshoot. The second expiry
                    // removes the timer. onComplete fires both times. A repeat of 1 or less runs
                    // once.
                    if (--timer.repeat > 0)
                    {
                        timer.remains += timer.duration;
                    }
                    else
                    {
                        timers.Remove(id);
                    }
                    // onComplete runs after a final removal, so calling removeTimer from inside it
                    // changes nothing.
                    timer.onComplete?.Invoke();
                }
            }
        }
    }
}
