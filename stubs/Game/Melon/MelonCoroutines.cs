// Stand-in for MelonLoader's coroutine runner, pumped by the host once per frame.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelonLoader
{
    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public float ResumeAt = -1f;
            public Routine WaitFor;
            public bool Done;
        }

        private static readonly List<Routine> Running = new List<Routine>();
        private static readonly MelonLogger.Instance Log = new MelonLogger.Instance("MelonLoader");

        // Runs the routine up to its first yield now; the rest follows from Pump.
        public static object Start(IEnumerator routine)
        {
            var r = new Routine();
            if (routine == null) { r.Done = true; return r; }
            r.Stack.Push(routine);
            Running.Add(r);
            Step(r);
            return r;
        }

        // Host driver, once per frame after Time.AdvanceFrame: null resumes next frame, WaitForSeconds after that much
        // game time, a nested IEnumerator (or a started routine) when it has finished.
        public static void Pump()
        {
            foreach (var r in Running.ToArray())
            {
                if (r.Done || (r.ResumeAt >= 0f && Time.time < r.ResumeAt) || (r.WaitFor != null && !r.WaitFor.Done)) continue;
                r.ResumeAt = -1f;
                r.WaitFor = null;
                Step(r);
            }
        }

        private static void Step(Routine r)
        {
            while (r.Stack.Count > 0)
            {
                var top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Log.Error("Coroutine threw and was stopped: " + e);
                    break;
                }
                if (!more) { r.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: r.Stack.Push(nested); continue;
                    case WaitForSeconds wait: r.ResumeAt = Time.time + wait.Seconds; return;
                    case Routine other: r.WaitFor = other; return;
                    default: return;
                }
            }
            r.Done = true;
            Running.Remove(r);
        }
    }
}
