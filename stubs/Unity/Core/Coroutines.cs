// Stand-in for Unity's coroutine types (UnityEngine.Coroutine, YieldInstruction, WaitForSeconds, WaitForEndOfFrame; the
// engine cannot be had here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            NextFrame,
            Seconds,
            EndOfFrame,
            Other,
        }

        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal readonly string m_methodName;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal Wait m_wait;
        internal int m_resumeFrame;
        internal float m_resumeTime;
        internal Coroutine m_other;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            m_owner = owner;
            m_routine = routine;
            m_methodName = methodName;
            m_stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        /// <summary>
        /// No constructor sets this, so it stays 0, unlike Unity's WaitForSeconds(float seconds),
        /// which takes the wait length.
        /// </summary>
        internal readonly float m_Seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }
}
