// Stand-in for Unity's UnityEngine.Events (UnityAction, UnityEvent, UnityEvent<T...>; the engine cannot be had here): runtime listeners
// only, called in the order they were added.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> m_Calls = new List<Delegate>();

        internal void Add(Delegate call)
        {
            if (call == null) throw new ArgumentNullException(nameof(call));
            m_Calls.Add(call);
        }

        internal void Remove(Delegate call)
        {
            int index = m_Calls.FindIndex(c => Equals(c, call));
            if (index >= 0) m_Calls.RemoveAt(index);
        }

        internal Delegate[] Snapshot() => m_Calls.ToArray();
    }

    /// <summary>
    /// Unlike Unity's UnityEvent, this one has no RemoveListener or RemoveAllListeners, so a
    /// listener added to it can't be taken off.
    /// </summary>
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void Invoke()
        {
            foreach (Delegate call in Snapshot()) ((UnityAction)call)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);

        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in Snapshot()) ((UnityAction<T0>)call)(arg0);
        }
    }
}
