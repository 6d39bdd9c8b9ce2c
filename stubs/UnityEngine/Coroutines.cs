// Stand-in for the engine's coroutines and what they wait on: null (a frame), WaitForSeconds,
// another Coroutine, an AsyncOperation, or a nested IEnumerator (run as part of the same routine).
// They carry on once a frame, after Update.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // Something that finishes later (a web request, a load): a routine that yields it waits until isDone.
    public abstract class AsyncOperation : YieldInstruction
    {
        public abstract bool isDone { get; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        int waitFrame;
        double until;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            Frames.coroutines.Remove(this);
            owner.routines.Remove(this);
        }

        // Whether what the routine waits on is over.
        internal bool Ready()
        {
            switch (wait)
            {
                case WaitForSeconds _: return Time.timeD >= until;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                default: return Time.frameCount > waitFrame;
            }
        }

        // Carries the routine on to its next wait (or its end).
        internal void Step()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Frames.Fail(e); Stop(); return; }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                wait = y;
                waitFrame = Time.frameCount;
                if (y is WaitForSeconds s) until = Time.timeD + s.seconds;
                return;
            }
        }

        internal bool Alive => !done && owner != null && owner.gameObject != null && owner.gameObject.activeInHierarchy;
    }
}
