// Stand-in for the Unity engine (UnityEngine): Engine, the stand-in-only frame loop that hosts and tests drive.
using System;

namespace UnityEngine
{
    public static class Engine
    {
        /// Length of one frame of Frame() and Run().
        public static float FrameDelta = 1f / 30f;
        /// Once per frame, after the fixed steps and before Start/Update.
        public static event Action BeforeUpdate;

        internal static int s_frameId;

        public static void Frame() => Frame(FrameDelta);
        public static void Frame(float dt)
        {
            s_frameId++;
            Input.BeginFrame();
            Time.Advance(dt);
            Lifecycle.Starts();
            float fdt = Time.fixedDeltaTime;
            while (fdt > 0f && Time.s_fixedTime + fdt <= Time.s_time + 1e-7)
            {
                Time.s_fixedTime += fdt;
                Time.s_inFixed = true;
                try
                {
                    Lifecycle.Pass(m => m.FixedUpdate);
                    Physics.Simulate(fdt);
                }
                finally { Time.s_inFixed = false; }
            }
            BeforeUpdate?.Invoke();
            Lifecycle.Starts();
            Lifecycle.Pass(m => m.Update);
            Coroutine.Tick();
            Lifecycle.Pass(m => m.LateUpdate);
            Input.EndFrame();
            Object.ProcessDestroys();
            Lifecycle.Compact();
        }

        /// Frames of FrameDelta until that many seconds have passed.
        public static void Run(float seconds)
        {
            int n = (int)Math.Ceiling(seconds / FrameDelta - 1e-4);
            for (int i = 0; i < n; i++) Frame();
        }

        /// Destroys every live object now, clears coroutines and input, and sets time back to 0.
        public static void Reset()
        {
            Object.ClearAll();
            Coroutine.Clear();
            Input.Clear();
            Lifecycle.Scripts.Clear();
            Time.Reset();
            s_frameId = 0;
        }

        internal static void Report(Exception e)
        {
            Debug.LogException(e);
        }
    }
}
