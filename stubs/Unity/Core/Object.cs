// Stand-in for Unity's UnityEngine.Object (the engine cannot be had here): instance ids, names, the "destroyed equals null" rule,
// Destroy/DestroyImmediate, DontDestroyOnLoad, Instantiate and the FindObject(s) queries.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only the two combined values are declared. Unity's enum also names None (0) and the single
    /// bits HideInHierarchy (1), HideInInspector (2), DontSaveInEditor (4), NotEditable (8),
    /// DontSaveInBuild (16) and DontUnloadUnusedAsset (32), which can be reached here only by
    /// casting an int. The DontSave tests in this code match any one of DontSave's bits (4, 16 or
    /// 32).
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    // Thrown when a destroyed object is used, as in Unity.
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }

    public class Object
    {
        static int s_nextId;

        [NonSerialized] int m_id = ++s_nextId;
        [NonSerialized] string m_name = "";
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] HideFlags m_hideFlags;

        public string name
        {
            get => this is Component c ? c.RawGameObject?.name ?? "" : m_name;
            set
            {
                if (this is Component c && c.RawGameObject is not null) c.RawGameObject.name = value;
                else m_name = value ?? "";
            }
        }

        public HideFlags hideFlags
        {
            get => m_hideFlags;
            set => m_hideFlags = value;
        }

        public int GetInstanceID() => m_id;

        public override int GetHashCode() => m_id;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other is null && m_destroyed;
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => o is null || o.m_destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        // Destruction happens at the end of the current (or next) frame, after t seconds of game time.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored: every live object goes straight to Engine.DestroyNow,
        /// whereas Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.RawGameObject;
            if (IsNull(go)) return;
            if (go.RawTransform.m_parent is not null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_sceneHandle = SceneManager.DontDestroyOnLoadHandle;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Cloner.Instantiate(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Instantiate(original, null, true, position, rotation);

        // Objects in a loaded scene (or DontDestroyOnLoad); hidden DontSave objects are left out, as in Unity.
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in Engine.AllGameObjects())
            {
                if ((go.hideFlags & HideFlags.DontSave) != 0) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject)))
                {
                    yield return go;
                    continue;
                }
                foreach (Component c in go.ComponentList.ToArray())
                {
                    if (c.m_destroyed || !type.IsInstanceOfType(c) || (c.hideFlags & HideFlags.DontSave) != 0) continue;
                    yield return c;
                }
            }
        }

        static T[] Find<T>(bool includeInactive, FindObjectsSortMode sort) where T : Object
        {
            var found = FindAll(typeof(T), includeInactive).Cast<T>();
            if (sort == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o.m_id);
            return found.ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Find<T>(findObjectsInactive == FindObjectsInactive.Include, sortMode);

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            (T)FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

        // Fresh id and life for a memberwise copy (used by Instantiate for assets).
        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_id = ++s_nextId;
            copy.m_destroyed = false;
            return copy;
        }
    }
}
