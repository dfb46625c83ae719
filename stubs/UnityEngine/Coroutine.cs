// Stand-in for the game engine's coroutine handle (UnityEngine.Coroutine), written from this project's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A running coroutine: a stack of iterators, the top one running, plus what it waits for
    /// (a frame, scaled seconds, or an AsyncOperation until it is done).
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal bool done;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private int resumeFrame;
        private double resumeTime;
        private AsyncOperation waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool IsReady => Time.frameCount >= resumeFrame && Time.timeValue >= resumeTime && (waitFor == null || waitFor.isDone);

        /// <summary>
        /// Runs until the next yield that waits. An exception ends the coroutine and is logged.
        /// </summary>
        internal void Step()
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogError(exception.ToString());
                    done = true;
                    return;
                }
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
                resumeFrame = Time.frameCount + 1;
                resumeTime = current is WaitForSeconds wait ? Time.timeValue + wait.seconds : 0d;
                waitFor = current as AsyncOperation;
                return;
            }
            done = true;
        }
    }
}
