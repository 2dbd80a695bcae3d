// Stand-in for the Unity engine (UnityEngine): coroutines and their yield instructions (WaitForSeconds...).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        static readonly List<Coroutine> s_running = new List<Coroutine>();

        MonoBehaviour m_owner;
        IEnumerator m_routine;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        object m_wait;
        int m_frame;
        double m_until;
        internal bool m_done;

        Coroutine() { }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_routine = routine };
            c.m_stack.Push(routine);
            s_running.Add(c);
            c.Step();
            return c;
        }

        // Runs the routine up to its next yield; a yielded IEnumerator runs nested.
        void Step()
        {
            while (!m_done)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Engine.Report(e); Finish(); return; }
                if (!more)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) { Finish(); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator sub) { m_stack.Push(sub); continue; }
                m_wait = y;
                m_frame = Engine.s_frameId;
                if (y is WaitForSeconds w) m_until = Time.s_time + w.m_Seconds;
                return;
            }
        }

        internal void Finish() { if (m_done) return; m_done = true; s_running.Remove(this); }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_running.ToArray())
                if (ReferenceEquals(c.m_owner, owner) && (routine == null || ReferenceEquals(c.m_routine, routine))) c.Finish();
        }

        bool Due()
        {
            if (Engine.s_frameId <= m_frame) return false;
            if (m_wait is WaitForSeconds) return Time.s_time >= m_until - 1e-6;
            if (m_wait is Coroutine other) return other.m_done;
            // Any other yielded value, WaitForEndOfFrame or WaitForFixedUpdate too, resumes in the
            // next frame's pass after Update. Unity resumes those two at end of frame and after
            // the fixed step.
            return true;
        }

        internal static void Tick()
        {
            foreach (Coroutine c in s_running.ToArray())
            {
                if (c.m_done) continue;
                if (c.m_owner == null) { c.Finish(); continue; }
                if (c.Due()) c.Step();
            }
        }

        internal static void Clear() { foreach (Coroutine c in s_running) c.m_done = true; s_running.Clear(); }
    }
}
