// Stand-in for UnityEngine's coroutine types: Coroutine, YieldInstruction and the Wait* instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waitingOn;
        internal float resumeAt;
        internal int stepFrame;
        internal bool done;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        bool finished;
        public bool isDone { get => finished; internal set { finished = value; if (value) completed?.Invoke(this); } }
        /// <summary>
        /// progress is only ever 0 or 1, whereas Unity reports fractions in between while an
        /// operation runs.
        /// </summary>
        public float progress => finished ? 1f : 0f;
        public int priority { get; set; }
        event Action<AsyncOperation> completed;
        public event Action<AsyncOperation> Completed
        {
            add { if (finished) value(this); else completed += value; }
            remove => completed -= value;
        }
    }
}
