// Stand-in for Unity's physics queries (UnityEngine.Physics, RaycastHit, LayerMask, QueryTriggerInteraction, ForceMode; the engine
// cannot be had here): ray and line casts are worked out against the enabled colliders of active objects in the
// scene, honouring layer masks and triggers. Nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    /// <summary>
    /// Unity's ForceMode also has VelocityChange = 2, which is not declared here; the declared
    /// values match Unity's.
    /// </summary>
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        Acceleration = 5,
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        internal int m_FaceID;

        public Vector3 point
        {
            get => m_Point;
            set => m_Point = value;
        }

        public Vector3 normal
        {
            get => m_Normal;
            set => m_Normal = value;
        }

        public float distance
        {
            get => m_Distance;
            set => m_Distance = value;
        }

        public Collider collider => m_Collider;
    }

    /// <summary>
    /// Unlike Unity's LayerMask, this struct holds no mask value and has no conversion to or from
    /// int and no LayerToName. Only NameToLayer and GetMask exist, and they look names up in a
    /// table built once here rather than in project settings.
    /// </summary>
    public struct LayerMask
    {
        // Unity's built-in layers, then the named layers the game uses.
        static readonly string[] s_names = BuildNames();

        static string[] BuildNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[6] = "Terrain";
            names[7] = "Map";
            names[8] = "Character";
            names[9] = "Item";
            for (int i = 0; i < names.Length; i++) names[i] ??= "";
            return names;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(s_names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        static readonly Vector3 s_defaultGravity = new Vector3(0f, -9.81f, 0f);

        public static Vector3 gravity { get; set; } = s_defaultGravity;

        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            bool triggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (GameObject go in Engine.AllGameObjects())
            {
                if ((layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (Component c in go.ComponentList)
                    if (c is Collider collider && !c.m_destroyed && collider.enabled && (triggers || !collider.isTrigger))
                        yield return collider;
            }
        }

        // Every hit along the ray, nearest first; radius > 0 sweeps a sphere (colliders are grown by it).
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || maxDistance < 0f) return hits;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, query))
            {
                if (c.CastShape(origin, dir, radius, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 delta = end - start;
            return Raycast(start, delta, out hitInfo, delta.magnitude, layerMask, queryTriggerInteraction);
        }
    }
}
