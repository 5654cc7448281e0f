// Part of the engine stand-in: coroutines and the yield instructions the game uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, FixedUpdate, Coroutine, Operation }

        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Wait wait;
        internal object waitFor;
        internal int steppedFrame;
        internal int steppedFixedStep;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    // Counts real (unscaled) time, so it keeps working while Time.timeScale is 0.
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float waitUntil = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f) waitUntil = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < waitUntil) return true;
                waitUntil = -1f;
                return false;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// isDone has no setter and stays false unless a subclass overrides it, whereas Unity's
        /// AsyncOperation becomes done when its work completes and also offers progress and a
        /// completed event.
        /// </summary>
        public virtual bool isDone { get; }
    }

    internal sealed class CoroutineRunner
    {
        private readonly List<Coroutine> active = new List<Coroutine>();
        internal int fixedStep;

        public Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!Object.IsAlive(owner) || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner?.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            active.Add(c);
            Step(c);
            return c;
        }

        public void Stop(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            active.Remove(c);
        }

        public void StopAll(MonoBehaviour owner)
        {
            foreach (var c in active.Where(c => ReferenceEquals(c.owner, owner)).ToArray()) Stop(c);
        }

        public void Clear() => active.Clear();

        // Resumes routines that yielded null, a nested wait, a finished coroutine or a finished operation.
        public void ResumeFrame()
        {
            foreach (var c in active.ToArray())
            {
                if (c.done || c.steppedFrame == Time.frameCount) continue;
                var ready = c.wait switch
                {
                    Coroutine.Wait.Frame => true,
                    Coroutine.Wait.Coroutine => ((Coroutine)c.waitFor).done,
                    Coroutine.Wait.Operation => ((AsyncOperation)c.waitFor).isDone,
                    _ => false,
                };
                if (ready) Step(c);
            }
        }

        public void ResumeFixed()
        {
            fixedStep++;
            foreach (var c in active.ToArray())
            {
                if (!c.done && c.wait == Coroutine.Wait.FixedUpdate && c.steppedFixedStep != fixedStep) Step(c);
            }
        }

        private void Step(Coroutine c)
        {
            c.steppedFrame = Time.frameCount;
            c.steppedFixedStep = fixedStep;
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop(c);
                    return;
                }
                if (c.done) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) Stop(c);
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    case WaitForFixedUpdate:
                        c.wait = Coroutine.Wait.FixedUpdate;
                        return;
                    case Coroutine other:
                        c.wait = Coroutine.Wait.Coroutine;
                        c.waitFor = other;
                        return;
                    case AsyncOperation operation:
                        c.wait = Coroutine.Wait.Operation;
                        c.waitFor = operation;
                        return;
                    default:
                        c.wait = Coroutine.Wait.Frame;
                        return;
                }
            }
        }
    }
}
