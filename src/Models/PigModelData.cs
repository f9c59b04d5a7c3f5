/*
 * Reads a binary .gpig model into plain arrays that a rig or static mesh is later built from. Load
 * reads the file strictly in order: header, bones, bind poses, per-vertex streams, sub-meshes,
 * materials, then clips. Each section's count comes before its data, so no section can be skipped
 * or reordered. The bone count read early also sets the number of bind poses and the per-frame
 * size of every clip.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace GuineaPigsAndTreats.Models;

/// <summary>
/// The fixed, animation-ready model one pig uses: skeleton, bind poses, vertices, sub-meshes,
/// materials and animation clips, read from a .gpig file and turned into a rig by
/// <see cref="PigRig"/> at runtime.
/// </summary>
internal sealed class PigModelData
{
    public string Key = "";
    public Bone[] Bones = System.Array.Empty<Bone>();
    public Matrix4x4[] BindPoses = System.Array.Empty<Matrix4x4>();
    public Vector3[] Positions = System.Array.Empty<Vector3>();
    public Vector3[] Normals = System.Array.Empty<Vector3>();
    public Vector2[] Uvs = System.Array.Empty<Vector2>();
    public BoneWeight[] Weights = System.Array.Empty<BoneWeight>();
    public SubMesh[] SubMeshes = System.Array.Empty<SubMesh>();
    public MaterialInfo[] Materials = System.Array.Empty<MaterialInfo>();
    /// <summary>
    /// Keyed case-sensitively by clip name; a later clip in the file with the same name replaces
    /// the earlier one.
    /// </summary>
    public Dictionary<string, Clip> Clips = new Dictionary<string, Clip>(System.StringComparer.Ordinal);

    /// <summary>Returns the index of <paramref name="name"/>, or -1.</summary>
    public int BoneIndex(string name)
    {
        // Linear scan with ordinal comparison, so if two bones share a name the first one wins.
        for (int i = 0; i < Bones.Length; i++)
            if (Bones[i].Name == name) return i;
        return -1;
    }

    /// <summary>
    /// Reads the whole file in one pass, with multi-byte values little-endian as BinaryReader reads
    /// them; a truncated file surfaces as an EndOfStreamException from the reader, and a bad header
    /// as InvalidDataException.
    /// </summary>
    public static PigModelData Load(string path)
    {
        using var file = File.OpenRead(path);
        using var r = new BinaryReader(file, System.Text.Encoding.UTF8);
        // The header is four ASCII bytes followed by a 16-bit version, and only version 1 is
        // accepted.
        string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
        if (magic != "GPIG") throw new InvalidDataException(path + " is not a .gpig file");
        int version = r.ReadUInt16();
        if (version != 1) throw new InvalidDataException($"{path}: unsupported .gpig version {version}");

        var data = new PigModelData { Key = ReadString(r) };
        // Strings throughout are a 16-bit byte length followed by that many UTF-8 bytes, so a name
        // holds at most 65535 bytes.
        int boneCount = r.ReadUInt16();
        data.Bones = new Bone[boneCount];
        // Parents come before children, so a child's local rot/pos around its parent simply
        // multiplies onto the parent we have already built.
        for (int i = 0; i < boneCount; i++)
        {
            // Parent is a signed 16-bit index into this same array, and PigRig hangs a bone with a
            // negative parent directly off the rig root; Rotation is read in x, y, z, w order.
            data.Bones[i] = new Bone
            {
                Name = ReadString(r),
                Parent = r.ReadInt16(),
                Position = ReadVector3(r),
                Rotation = ReadQuaternion(r),
                Scale = ReadVector3(r),
            };
        }

        data.BindPoses = new Matrix4x4[boneCount];
        for (int i = 0; i < boneCount; i++)
        {
            // Sixteen floats per bind pose, filled row by row, so the file stores each matrix
            // row-major: the fifth float lands in row 1, column 0.
            var m = new Matrix4x4();
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    m[row, col] = r.ReadSingle();
            data.BindPoses[i] = m;
        }

        // Vertex data comes as separate streams: all positions, then all normals, UVs and weights,
        // each exactly vertexCount entries long.
        int vertexCount = (int)r.ReadUInt32();
        data.Positions = new Vector3[vertexCount];
        data.Normals = new Vector3[vertexCount];
        data.Uvs = new Vector2[vertexCount];
        data.Weights = new BoneWeight[vertexCount];
        for (int i = 0; i < vertexCount; i++) data.Positions[i] = ReadVector3(r);
        for (int i = 0; i < vertexCount; i++) data.Normals[i] = ReadVector3(r);
        for (int i = 0; i < vertexCount; i++) data.Uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
        for (int i = 0; i < vertexCount; i++)
        {
            // Each weight record is four 16-bit bone indices followed by four float weights, and
            // the indices are expected to point into Bones.
            int b0 = r.ReadUInt16(), b1 = r.ReadUInt16(), b2 = r.ReadUInt16(), b3 = r.ReadUInt16();
            data.Weights[i] = new BoneWeight
            {
                boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3,
                weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle(),
            };
        }

        int subCount = r.ReadUInt16();
        data.SubMeshes = new SubMesh[subCount];
        for (int i = 0; i < subCount; i++)
        {
            // Material indexes Materials, which the file stores after the sub-meshes; each
            // triangle index is an absolute vertex number stored as 32 bits.
            var sub = new SubMesh { Material = r.ReadUInt16() };
            int indexCount = (int)r.ReadUInt32();
            sub.Indices = new int[indexCount];
            for (int j = 0; j < indexCount; j++) sub.Indices[j] = (int)r.ReadUInt32();
            data.SubMeshes[i] = sub;
        }

        int matCount = r.ReadUInt16();
        data.Materials = new MaterialInfo[matCount];
        for (int i = 0; i < matCount; i++)
        {
            data.Materials[i] = new MaterialInfo
            {
                Name = ReadString(r),
                Texture = ReadString(r),
                Color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                Smoothness = r.ReadSingle(),
            };
        }

        int clipCount = r.ReadUInt16();
        for (int c = 0; c < clipCount; c++)
        {
            // A clip header is its name, frames per second, a 16-bit frame count and a loop byte,
            // where any nonzero value means looping.
            var clip = new Clip { Name = ReadString(r), Fps = r.ReadSingle(), Frames = r.ReadUInt16(), Loop = r.ReadByte() != 0 };
            // Each record holds one position, rotation and scale, read interleaved; a clip has one
            // record per bone per frame, so 30 frames on a 20-bone skeleton read 600 records.
            int count = clip.Frames * boneCount;
            clip.Positions = new Vector3[count];
            clip.Rotations = new Quaternion[count];
            clip.Scales = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                clip.Positions[i] = ReadVector3(r);
                clip.Rotations[i] = ReadQuaternion(r);
                clip.Scales[i] = ReadVector3(r);
            }
            data.Clips[clip.Name] = clip;
        }

        return data;
    }

    private static string ReadString(BinaryReader r) => System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
    private static Vector3 ReadVector3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static Quaternion ReadQuaternion(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    /// <summary>One bone in the captured skeleton. Positions are local to the parent.</summary>
    public sealed class Bone
    {
        public string Name = "";
        /// <summary>
        /// A negative value marks a bone with no parent bone.
        /// </summary>
        public int Parent;
        public Vector3 Position, Scale;
        public Quaternion Rotation;
    }

    public sealed class SubMesh
    {
        /// <summary>
        /// Index into the model's Materials array, read as a 16-bit value.
        /// </summary>
        public int Material;
        public int[] Indices = System.Array.Empty<int>();
    }

    public sealed class MaterialInfo
    {
        public string Name = "";
        /// <summary>Diffuse texture file inside the pig folder; empty when the colour is solid.</summary>
        public string Texture = "";
        public Color Color;
        public float Smoothness;
    }

    public sealed class Clip
    {
        public string Name = "";
        public float Fps;
        /// <summary>
        /// Duration counts the gaps between frames, so 31 frames at 30 fps last 1 second, and a
        /// single frame still counts as 1/Fps.
        /// </summary>
        public int Frames;
        public bool Loop;

        /// <summary>One frame = one Fps-th of a second.</summary>
        public float Duration => Mathf.Max(Frames - 1, 1) / Fps;

        /// <summary>
        /// Each array holds Frames times the bone count entries, kept in the order the file stored
        /// them.
        /// </summary>
        public Vector3[] Positions = System.Array.Empty<Vector3>();
        public Quaternion[] Rotations = System.Array.Empty<Quaternion>();
        public Vector3[] Scales = System.Array.Empty<Vector3>();
    }
}
