// Stand-in for Unity's Coroutine (UnityEngine): a running IEnumerator with its nested IEnumerators.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool finished;
        internal double resumeAt;
        internal Coroutine waitingFor;
        internal int lastStepFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready => (waitingFor == null || waitingFor.finished) && Time.now >= resumeAt - 1e-6;

        internal void Stop()
        {
            finished = true;
            stack.Clear();
        }

        // Runs until the next yield that waits; a nested IEnumerator runs to its end first.
        internal void Step()
        {
            lastStepFrame = Time.frameCount;
            waitingFor = null;
            resumeAt = 0;
            while (!finished)
            {
                if (stack.Count == 0)
                {
                    finished = true;
                    return;
                }
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Engine.Report(e);
                    Stop();
                    return;
                }
                if (finished) return;
                if (!moved)
                {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (current is Coroutine other)
                {
                    if (other.finished) continue;
                    waitingFor = other;
                    return;
                }
                if (current is WaitForSeconds wait) resumeAt = Time.now + wait.seconds;
                // WaitForEndOfFrame, WaitForFixedUpdate and every other yield value also resume
                // next frame in this stub, whereas Unity resumes them at the end of the current
                // frame or after the next fixed step.
                return; // null and anything else: next frame
            }
        }
    }
}
