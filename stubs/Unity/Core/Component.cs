// Stand-in for Unity's UnityEngine.Component, Behaviour and MonoBehaviour (the engine cannot be had here): the life cycle itself is
// run by Engine; MonoBehaviour adds coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        // Set before the constructor body runs, so even a constructor can reach its GameObject.
        [NonSerialized] internal GameObject m_gameObject = Engine.ConstructingFor;
        [NonSerialized] internal bool m_registered;
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_enabledCalled;
        [NonSerialized] internal bool m_started;
        [NonSerialized] internal long m_sequence;
        [NonSerialized] internal int m_order;

        internal GameObject RawGameObject => m_gameObject;

        public GameObject gameObject
        {
            get
            {
                if (m_destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
                return m_gameObject;
            }
        }

        public Transform transform => gameObject?.transform;

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Only the parameterless form exists here, while Unity also has
        /// GetComponentInParent&lt;T&gt;(bool includeInactive).
        /// </summary>
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Engine.Sync(this);
            }
        }

        public bool isActiveAndEnabled => !m_destroyed && m_Enabled && m_gameObject is not null && m_gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Unlike Unity's MonoBehaviour, which offers StartCoroutine, StopCoroutine and Invoke, this
    /// stub declares no members; coroutines start through Engine.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
    }
}
