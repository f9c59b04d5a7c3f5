// Stand-in for Unity's colliders, Rigidbody and PhysicsMaterial (UnityEngine.Collider, BoxCollider, SphereCollider, CapsuleCollider,
// MeshCollider, Rigidbody, PhysicsMaterial; the engine cannot be had here). Colliders know their world shape for Physics queries;
// a Rigidbody holds plain state, nothing moves it.
using System;

namespace UnityEngine
{
    public enum PhysicsMaterialCombine
    {
        Minimum = 2,
        Maximum = 3,
    }

    public class PhysicsMaterial : Object
    {

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }

        public float dynamicFriction { get; set; } = 0.6f;

        public float staticFriction { get; set; } = 0.6f;

        public float bounciness { get; set; }

        public PhysicsMaterialCombine frictionCombine { get; set; }

        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        bool m_Enabled = true;
        bool m_IsTrigger;
        PhysicsMaterial m_Material;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        public PhysicsMaterial sharedMaterial
        {
            get => m_Material;
            set => m_Material = value;
        }

        // World-space axis-aligned bounds.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // The first entry of a ray (or a sphere of the given radius) into this shape; a ray starting inside does not hit, as in Unity.
        internal virtual bool CastShape(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            Bounds b = bounds;
            b.Expand(radius * 2f);
            return CastBounds(b, origin, direction, maxDistance, out hit);
        }

        internal bool CastBounds(Bounds b, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!Slab(origin, direction, b.min, b.max, out float t, out int axis, out float sign) || t > maxDistance) return false;
            var normal = Vector3.zero;
            normal[axis] = sign;
            return MakeHit(origin, direction, t, normal, out hit);
        }

        // Ray against an axis-aligned box: the entering distance, the axis crossed and the outward sign of that face.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tEnter, out int axis, out float sign)
        {
            tEnter = float.NegativeInfinity;
            float tExit = float.PositiveInfinity;
            axis = 0;
            sign = -1f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    s = 1f;
                }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    axis = i;
                    sign = s;
                }
                tExit = Math.Min(tExit, t2);
            }
            return tEnter >= 0f && tEnter <= tExit;
        }

        internal bool MakeHit(Vector3 origin, Vector3 direction, float t, Vector3 worldNormal, out RaycastHit hit)
        {
            // For a sphere cast the point is where the centre of the moving sphere stops, not the
            // contact on the collider's surface that Unity reports, so it sits about the cast
            // radius away from that surface.
            hit = new RaycastHit
            {
                m_Point = origin + direction * t,
                m_Normal = worldNormal.normalized,
                m_Distance = t,
                m_Collider = this,
                m_FaceID = -1,
            };
            return true;
        }

        // A local-space normal to world space (inverse-transpose of the scale).
        internal Vector3 NormalToWorld(Vector3 localNormal)
        {
            Vector3 s = transform.lossyScale;
            Vector3 n = new Vector3(Div(localNormal.x, s.x), Div(localNormal.y, s.y), Div(localNormal.z, s.z));
            return transform.TransformDirection(n).normalized;
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        internal static Bounds WorldBounds(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 e = size * 0.5f;
            var b = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }

        internal static bool CastSphere(Vector3 origin, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = origin - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-12f) return a;
            return a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / len, 0f, 1f);
        }

        // Sizes a new collider to the mesh on its object, as Unity does when one is added.
        internal Mesh MeshOnObject()
        {
            var filter = m_gameObject?.FindComponent(typeof(MeshFilter)) as MeshFilter;
            return filter?.sharedMesh;
        }
    }

    public class BoxCollider : Collider
    {
        public BoxCollider()
        {
            Mesh mesh = MeshOnObject();
            if (mesh is not null)
            {
                center = mesh.bounds.center;
                size = mesh.bounds.size;
            }
        }

        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => WorldBounds(transform, center, size);

        internal override bool CastShape(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformVector(direction);
            Vector3 s = transform.lossyScale;
            // A sphere sweep is handled as a ray against the box grown by the radius along each
            // local axis, so near edges and corners it can report a hit where Unity's rounded
            // sweep would pass by.
            Vector3 grow = new Vector3(Grow(radius, s.x), Grow(radius, s.y), Grow(radius, s.z));
            Vector3 e = size * 0.5f + grow;
            if (!Slab(o, d, center - e, center + e, out float t, out int axis, out float sign) || t > maxDistance) return false;
            var normal = Vector3.zero;
            normal[axis] = sign;
            return MakeHit(origin, direction, t, NormalToWorld(normal), out hit);
        }

        static float Grow(float radius, float scale) => radius == 0f || scale == 0f ? 0f : radius / Math.Abs(scale);
    }

    public class SphereCollider : Collider
    {
        public SphereCollider()
        {
            Mesh mesh = MeshOnObject();
            if (mesh is not null)
            {
                center = mesh.bounds.center;
                Vector3 e = mesh.bounds.extents;
                radius = Math.Max(e.x, Math.Max(e.y, e.z));
            }
        }

        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter => transform.TransformPoint(center);

        float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));

        internal override bool CastShape(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = WorldCenter;
            if (!CastSphere(origin, direction, c, WorldRadius + radius, out float t) || t > maxDistance) return false;
            return MakeHit(origin, direction, t, origin + direction * t - c, out hit);
        }
    }

    public class CapsuleCollider : Collider
    {
        public CapsuleCollider()
        {
            Mesh mesh = MeshOnObject();
            if (mesh is not null)
            {
                Vector3 e = mesh.bounds.extents;
                center = mesh.bounds.center;
                direction = e.x > e.y && e.x > e.z ? 0 : e.z > e.y ? 2 : 1;
                height = 2f * e[direction];
                radius = Math.Max(e[(direction + 1) % 3], e[(direction + 2) % 3]);
            }
        }

        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        // The segment between the two end spheres' centres, and their radius, in world space.
        void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            int axis = Math.Clamp(direction, 0, 2);
            r = radius * Math.Max(Math.Abs(s[(axis + 1) % 3]), Math.Abs(s[(axis + 2) % 3]));
            float half = Math.Max(height * Math.Abs(s[axis]) * 0.5f - r, 0f);
            var localAxis = Vector3.zero;
            localAxis[axis] = 1f;
            Vector3 c = transform.TransformPoint(center), up = transform.TransformDirection(localAxis).normalized;
            a = c - up * half;
            b = c + up * half;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.one * (2f * r));
                box.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return box;
            }
        }

        internal override bool CastShape(Vector3 origin, Vector3 d, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            World(out Vector3 a, out Vector3 b, out float r);
            r += radius;
            if ((origin - ClosestOnSegment(origin, a, b)).sqrMagnitude <= r * r) return false;
            float best = float.PositiveInfinity;
            Vector3 bestNormal = Vector3.zero;
            foreach (Vector3 end in new[] { a, b })
            {
                if (CastSphere(origin, d, end, r, out float t) && t < best)
                {
                    best = t;
                    bestNormal = origin + d * t - end;
                }
            }
            Vector3 axis = b - a;
            float length = axis.magnitude;
            if (length > 1e-6f)
            {
                Vector3 u = axis / length, w = origin - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), wp = w - u * Vector3.Dot(w, u);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, wp), qc = Vector3.Dot(wp, wp) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(w + d * t, u);
                    if (t >= 0f && along >= 0f && along <= length && t < best)
                    {
                        best = t;
                        bestNormal = origin + d * t - (a + u * along);
                    }
                }
            }
            if (best > maxDistance) return false;
            return MakeHit(origin, d, best, bestNormal, out hit);
        }
    }

    public class MeshCollider : Collider
    {
        public MeshCollider()
        {
            sharedMesh = MeshOnObject();
        }

        public Mesh sharedMesh { get; set; }

        public bool convex { get; set; }

        public override Bounds bounds => sharedMesh is null ? base.bounds : WorldBounds(transform, sharedMesh.bounds.center, sharedMesh.bounds.size);

        // Triangles in local space: a concave mesh is hit on front faces only, a convex one is a solid (a ray from inside misses).
        internal override bool CastShape(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (sharedMesh is null) return false;
            // A sphere cast against a mesh collider tests only the mesh's world bounds grown by
            // the radius, not its triangles as Unity does.
            if (radius > 0f) return base.CastShape(origin, direction, radius, maxDistance, out hit);
            Vector3[] v = sharedMesh.vertices;
            int[] tris = sharedMesh.triangles;
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformVector(direction);
            // With convex set, the mesh's own triangles are used as they are, not a convex hull
            // that Unity would build from them, so hollows in the mesh are kept here.
            if (convex && Inside(v, tris, o)) return false;
            float best = float.PositiveInfinity;
            Vector3 bestNormal = Vector3.zero;
            int bestFace = -1;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], b = v[tris[i + 1]], c = v[tris[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a);
                if (!convex && Vector3.Dot(n, d) >= 0f) continue;
                if (Triangle(o, d, a, b, c, out float t) && t < best)
                {
                    best = t;
                    bestNormal = Vector3.Dot(n, d) < 0f ? n : -n;
                    bestFace = i / 3;
                }
            }
            if (best > maxDistance) return false;
            MakeHit(origin, direction, best, NormalToWorld(bestNormal), out hit);
            hit.m_FaceID = bestFace;
            return true;
        }

        static bool Inside(Vector3[] v, int[] tris, Vector3 p)
        {
            if (v.Length == 0) return false;
            Vector3 centroid = Vector3.zero;
            foreach (Vector3 x in v) centroid += x;
            centroid /= v.Length;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]];
                Vector3 n = Vector3.Cross(v[tris[i + 1]] - a, v[tris[i + 2]] - a);
                if (n.sqrMagnitude < 1e-16f) continue;
                float side = Vector3.Dot(n, p - a), inner = Vector3.Dot(n, centroid - a);
                if (side * inner < 0f) return false;
            }
            return true;
        }

        // Möller-Trumbore, both sides.
        static bool Triangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float w = Vector3.Dot(d, q) * inv;
            if (w < 0f || u + w > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }
    }

    public class Rigidbody : Component
    {

        public float mass { get; set; } = 1f;

        public float linearDamping { get; set; }

        public float angularDamping { get; set; } = 0.05f;

        public bool isKinematic { get; set; }
    }
}
