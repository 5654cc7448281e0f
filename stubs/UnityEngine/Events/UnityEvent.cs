// Part of the engine stand-in: persistent-less UnityEvents with runtime listeners, invoked in the
// order they were added.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        private protected readonly List<Delegate> listeners = new List<Delegate>();

        public void RemoveAllListeners() => listeners.Clear();

        // A snapshot is invoked, so listeners added or removed during Invoke take effect next time.
        private protected Delegate[] Snapshot() => listeners.ToArray();

        private protected void Remove(Delegate call)
        {
            var index = listeners.FindIndex(d => d.Equals(call));
            if (index >= 0) listeners.RemoveAt(index);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (UnityAction call in Snapshot()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in Snapshot()) call(arg0);
        }
    }
}
