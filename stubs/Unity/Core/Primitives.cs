// Stand-in for Unity's built-in primitives behind GameObject.CreatePrimitive (the engine cannot be had here): real meshes of Unity's
// sizes (cube 1, sphere radius 0.5, capsule and cylinder 2 high, plane 10 x 10, quad 1 x 1), a MeshRenderer with a default
// material and the collider Unity gives each one.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_material;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
            if (s_material == null) s_material = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_material;
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>();
                    break;
            }
            return go;
        }

        static Mesh MeshFor(PrimitiveType type)
        {
            if (s_meshes.TryGetValue(type, out Mesh mesh) && mesh != null) return mesh;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    b.Box();
                    break;
                case PrimitiveType.Sphere:
                    b.Revolve(0f);
                    break;
                case PrimitiveType.Capsule:
                    b.Revolve(0.5f);
                    break;
                case PrimitiveType.Cylinder:
                    b.Cylinder();
                    break;
                case PrimitiveType.Plane:
                    b.Grid(10f, 10, Vector3.right, Vector3.forward, Vector3.up);
                    break;
                default:
                    b.Grid(1f, 1, Vector3.right, Vector3.up, Vector3.back);
                    break;
            }
            mesh = b.Build(type.ToString());
            s_meshes[type] = mesh;
            return mesh;
        }

        sealed class Builder
        {
            readonly List<Vector3> m_vertices = new List<Vector3>();
            readonly List<Vector2> m_uv = new List<Vector2>();
            readonly List<int> m_triangles = new List<int>();

            int Vertex(Vector3 p, Vector2 uv)
            {
                m_vertices.Add(p);
                m_uv.Add(uv);
                return m_vertices.Count - 1;
            }

            // Unity's front face is the one Cross(b - a, c - a) points out of; the winding is chosen to face `outward`.
            void Triangle(int a, int b, int c, Vector3 outward)
            {
                Vector3 n = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                if (n.sqrMagnitude < 1e-12f) return;
                if (Vector3.Dot(n, outward) < 0f) (b, c) = (c, b);
                m_triangles.Add(a);
                m_triangles.Add(b);
                m_triangles.Add(c);
            }

            void Quad(int a, int b, int c, int d, Func<Vector3, Vector3> outward)
            {
                Vector3 centre = (m_vertices[a] + m_vertices[b] + m_vertices[c] + m_vertices[d]) / 4f;
                Triangle(a, b, c, outward(centre));
                Triangle(a, c, d, outward(centre));
            }

            // A flat square of the given size, split into cells, centred on the origin.
            public void Grid(float size, int cells, Vector3 u, Vector3 v, Vector3 normal)
            {
                int start = m_vertices.Count;
                for (int j = 0; j <= cells; j++)
                    for (int i = 0; i <= cells; i++)
                        Vertex((u * ((float)i / cells - 0.5f) + v * ((float)j / cells - 0.5f)) * size, new Vector2((float)i / cells, (float)j / cells));
                for (int j = 0; j < cells; j++)
                    for (int i = 0; i < cells; i++)
                    {
                        int a = start + j * (cells + 1) + i;
                        Quad(a, a + 1, a + cells + 2, a + cells + 1, _ => normal);
                    }
            }

            public void Box()
            {
                Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
                for (int axis = 0; axis < 3; axis++)
                    foreach (float side in new[] { -1f, 1f })
                    {
                        Vector3 n = axes[axis] * side, u = axes[(axis + 1) % 3], v = axes[(axis + 2) % 3];
                        int start = m_vertices.Count;
                        for (int k = 0; k < 4; k++)
                        {
                            float x = (k & 1) == 0 ? -0.5f : 0.5f, y = (k & 2) == 0 ? -0.5f : 0.5f;
                            Vertex(n * 0.5f + u * x + v * y, new Vector2(x + 0.5f, y + 0.5f));
                        }
                        Quad(start, start + 1, start + 3, start + 2, _ => n);
                    }
            }

            // A sphere of radius 0.5 whose halves are pulled apart by `halfGap` (0.5 makes Unity's capsule).
            public void Revolve(float halfGap)
            {
                // Unity's built-in sphere mesh has 515 vertices. This one has 17 rings of 25
                // vertices, 425 in all, and the capsule has one ring more, 450, so size and shape
                // match Unity's but vertex counts do not.
                const int Segments = 24, Rings = 16;
                var rings = new List<(float y, float r)>();
                for (int k = 0; k <= Rings; k++)
                {
                    float phi = Mathf.PI * ((float)k / Rings - 0.5f);
                    float y = 0.5f * Mathf.Sin(phi);
                    rings.Add((y + (k < Rings / 2 ? -halfGap : k > Rings / 2 ? halfGap : 0f), 0.5f * Mathf.Cos(phi)));
                    if (k == Rings / 2 && halfGap > 0f)
                    {
                        rings[rings.Count - 1] = (-halfGap, 0.5f);
                        rings.Add((halfGap, 0.5f));
                    }
                }
                Lathe(rings, Segments, p => p - new Vector3(0f, Math.Clamp(p.y, -halfGap, halfGap), 0f));
            }

            public void Cylinder()
            {
                const int Segments = 24;
                Lathe(new List<(float, float)> { (-1f, 0f), (-1f, 0.5f), (1f, 0.5f), (1f, 0f) }, Segments,
                    p => Math.Abs(p.y) > 0.999f && new Vector2(p.x, p.z).magnitude < 0.499f ? new Vector3(0f, p.y, 0f) : new Vector3(p.x, 0f, p.z));
            }

            // Turns a profile of (height, radius) points about the Y axis.
            void Lathe(List<(float y, float r)> profile, int segments, Func<Vector3, Vector3> outward)
            {
                int start = m_vertices.Count;
                for (int k = 0; k < profile.Count; k++)
                    for (int s = 0; s <= segments; s++)
                    {
                        float angle = 2f * Mathf.PI * s / segments;
                        (float y, float r) = profile[k];
                        Vertex(new Vector3(r * Mathf.Cos(angle), y, r * Mathf.Sin(angle)), new Vector2((float)s / segments, (float)k / (profile.Count - 1)));
                    }
                for (int k = 0; k + 1 < profile.Count; k++)
                    for (int s = 0; s < segments; s++)
                    {
                        int a = start + k * (segments + 1) + s, c = a + segments + 1;
                        Quad(a, a + 1, c + 1, c, outward);
                    }
            }

            public Mesh Build(string name)
            {
                var mesh = new Mesh { name = name, vertices = m_vertices.ToArray(), uv = m_uv.ToArray(), triangles = m_triangles.ToArray() };
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
