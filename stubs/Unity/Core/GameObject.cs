// Stand-in for Unity's UnityEngine.GameObject (the engine cannot be had here): components, activity, layer, tag, scene, Find
// and CreatePrimitive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_activeSelf = true;
        [NonSerialized] internal bool m_registered;
        [NonSerialized] internal bool m_destroying;
        [NonSerialized] internal int m_sceneHandle;
        [NonSerialized] int m_layer;
        [NonSerialized] string m_tag = "Untagged";

        public GameObject(string name) : this(name, true)
        {
            Engine.RegisterGameObject(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        // A bare object: not yet known to the engine (Instantiate builds clones this way).
        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            m_sceneHandle = SceneManager.ActiveHandle;
            if (withTransform) m_components.Add(Engine.CreateComponent(this, typeof(Transform)));
        }

        internal List<Component> ComponentList => m_components;

        void CheckAlive()
        {
            if (m_destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
        }

        public Transform transform
        {
            get
            {
                CheckAlive();
                return (Transform)m_components[0];
            }
        }

        internal Transform RawTransform => (Transform)m_components[0];

        public int layer
        {
            get => m_layer;
            set
            {
                if (value < 0 || value > 31)
                {
                    Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                    return;
                }
                m_layer = value;
            }
        }

        public string tag
        {
            get => m_tag;
            // Any non-empty string becomes the tag, and null or empty gives "Untagged". Unity
            // throws a UnityException when the tag is not defined in the project, so tags that
            // would fail there pass here. CompareTag below is then a plain ordinal string
            // comparison with no such check.
            set => m_tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => m_tag == tag;

        public bool isStatic { get; set; }

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (Transform t = RawTransform; t is not null; t = t.m_parent)
                    if (!t.RawGameObject.m_activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            CheckAlive();
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            Engine.SyncTree(this);
        }

        public Scene scene => new Scene(RawTransform.root.RawGameObject.m_sceneHandle);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            CheckAlive();
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(RawTransform)) return null;
                return ReplaceTransform(componentType);
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) is not null)
            {
                Debug.LogError("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (needed != null && GetComponent(needed) is null) AddComponent(needed);
            Component component = Engine.CreateComponent(this, componentType);
            m_components.Add(component);
            if (m_registered)
            {
                Engine.RegisterComponent(component);
                Engine.Sync(component);
            }
            return component;
        }

        // Unity swaps the Transform for a RectTransform in place; the hierarchy and local values carry over.
        internal Transform ReplaceTransform(Type type)
        {
            var old = (Transform)m_components[0];
            var replacement = (Transform)Engine.CreateComponent(this, type);
            replacement.TakeOver(old);
            m_components[0] = replacement;
            old.m_destroyed = true;
            if (m_registered) Engine.RegisterComponent(replacement);
            return replacement;
        }

        internal Component FindComponent(Type type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            CheckAlive();
            return FindComponent(type);
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();

        public Component[] GetComponents(Type type)
        {
            CheckAlive();
            return m_components.Where(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();
        }

        // Pre-order walk of this object and its children; inactive branches only when asked for.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (m_destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (Transform child in RawTransform.m_children.ToArray())
                foreach (GameObject go in child.RawGameObject.Walk(includeInactive))
                    yield return go;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            CheckAlive();
            foreach (GameObject go in Walk(includeInactive))
            {
                Component c = go.FindComponent(type);
                if (c is not null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            CheckAlive();
            return Walk(includeInactive).SelectMany(go => go.m_components.Where(c => !c.m_destroyed && type.IsInstanceOfType(c))).ToArray();
        }

        IEnumerable<GameObject> Ancestry(bool includeInactive)
        {
            for (Transform t = RawTransform; t is not null; t = t.m_parent)
                if (includeInactive || t.RawGameObject.activeInHierarchy) yield return t.RawGameObject;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            CheckAlive();
            foreach (GameObject go in Ancestry(includeInactive))
            {
                Component c = go.FindComponent(type);
                if (c is not null) return c;
            }
            return null;
        }

        // Active objects only, by name or by path from a root ("Root/Child").
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                string[] parts = name.TrimStart('/').Split('/', 2);
                foreach (GameObject root in Engine.AllGameObjects().Where(g => g.RawTransform.m_parent is null && g.name == parts[0]))
                {
                    Transform found = parts.Length > 1 ? root.RawTransform.Find(parts[1]) : root.RawTransform;
                    if (found is not null && found.RawGameObject.activeInHierarchy) return found.RawGameObject;
                }
                return null;
            }
            return Engine.AllGameObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
    }
}
