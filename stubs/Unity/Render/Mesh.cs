// Stand-in for Unity's UnityEngine.Mesh and BoneWeight (the engine cannot be had here): meshes hold their data, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;

        public bool Equals(BoneWeight o) =>
            boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3
            && weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3;
        public override bool Equals(object other) => other is BoneWeight w && Equals(w);
        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, boneIndex2, boneIndex3, weight0, weight1, weight2, weight3);
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        Vector3[] _normals = Array.Empty<Vector3>();
        Vector4[] _tangents = Array.Empty<Vector4>();
        readonly Vector2[][] _uvs = new Vector2[8][];
        BoneWeight[] _boneWeights = Array.Empty<BoneWeight>();
        Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
        readonly List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };
        Bounds _bounds;
        bool _readable = true;

        public Mesh()
        {
            name = "";
        }

        /// <summary>
        /// Stored only: no vertex-count limit follows from UInt16 here, whereas Unity refuses more
        /// vertices than a 16-bit index can address.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isDynamic { get; private set; }
        public int vertexCount => _vertices.Length;

        // After UploadMeshData(true) the CPU copy is gone: reads give empty arrays, as in Unity.
        T[] Read<T>(T[] data) => _readable ? (T[])data.Clone() : Array.Empty<T>();

        public Vector3[] vertices
        {
            get => Read(_vertices);
            set => _vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
        }

        public Vector3[] normals
        {
            get => Read(_normals);
            set => _normals = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
        }

        public Vector2[] uv
        {
            get => Read(_uvs[0] ?? Array.Empty<Vector2>());
            set => _uvs[0] = value != null ? (Vector2[])value.Clone() : null;
        }

        public BoneWeight[] boneWeights
        {
            get => Read(_boneWeights);
            set => _boneWeights = value != null ? (BoneWeight[])value.Clone() : Array.Empty<BoneWeight>();
        }

        public Matrix4x4[] bindposes
        {
            get => Read(_bindposes);
            set => _bindposes = value != null ? (Matrix4x4[])value.Clone() : Array.Empty<Matrix4x4>();
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>());
            }
        }

        // All sub-meshes' indices one after another.
        public int[] triangles
        {
            get
            {
                if (!_readable) return Array.Empty<int>();
                var all = new List<int>();
                foreach (var s in _subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                var checkedIndices = Checked(value ?? Array.Empty<int>());
                if (checkedIndices == null) return;
                _subMeshes.Clear();
                _subMeshes.Add(checkedIndices);
                RecalculateBounds();
            }
        }

        public Bounds bounds
        {
            get => _bounds;
            set => _bounds = value;
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetUVs(int channel, Vector2[] uvs) => _uvs[Channel(channel)] = uvs != null ? (Vector2[])uvs.Clone() : null;
        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[Channel(channel)] = uvs?.ToArray();

        static int Channel(int channel) =>
            channel >= 0 && channel < 8 ? channel : throw new ArgumentOutOfRangeException(nameof(channel));

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true);

        // Bad input is refused with an error, leaving the mesh as it was, as in Unity.
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            var checkedIndices = Checked(triangles ?? Array.Empty<int>());
            if (checkedIndices == null) return;
            _subMeshes[submesh] = checkedIndices;
            if (calculateBounds) RecalculateBounds();
        }

        int[] Checked(int[] indices)
        {
            if (indices.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return null;
            }
            foreach (int i in indices)
                if (i < 0 || i >= _vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + indices.Length + ", VertexCount: " + _vertices.Length);
                    return null;
                }
            return (int[])indices.Clone();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                _bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            _bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += face;
                    n[b] += face;
                    n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void RecalculateTangents()
        {
            var uv0 = _uvs[0];
            int count = _vertices.Length;
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            if (uv0 != null && uv0.Length == count)
            {
                foreach (var tris in _subMeshes)
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                        Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                        Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Mathf.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        var t = (e1 * d2.y - e2 * d1.y) * r;
                        var bt = (e2 * d1.x - e1 * d2.x) * r;
                        tan[a] += t; tan[b] += t; tan[c] += t;
                        bit[a] += bt; bit[b] += bt; bit[c] += bt;
                    }
            }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = i < _normals.Length ? _normals[i] : Vector3.up;
                var t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (t == Vector3.zero) t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            _tangents = result;
        }

        public void MarkDynamic() => isDynamic = true;

        /// <summary>
        /// No GPU upload happens in this stub; the only effect is that reads return empty arrays
        /// when asked.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) _readable = false;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }
}
