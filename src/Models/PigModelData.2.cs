/*
 * Reads a .gpig model file into plain arrays and lookup tables that other code turns into Unity
 * objects and animation. Load walks the file strictly in order: skeleton, bind poses, per-vertex
 * data, sub-meshes, materials, then clips. Each section's size comes from a count read just before
 * it, so no section can be skipped or read out of order. Bone indices tie the sections together,
 * since bind poses, skin weights and clip samples all refer to bones by their position in Bones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace GuineaPigsAndTreats.Models;

/// <summary>
/// Everything in a .gpig file, parsed once per model and shared by every pig.
/// </summary>
internal sealed class PigModelData
{
    public sealed class Bone
    {
        public string Name = "";
        /// <summary>
        /// Signed, so a negative value can mean the bone has no parent. The rig builder looks
        /// parents up among bones it has already created, so a parent must come before its
        /// children.
        /// </summary>
        public int Parent;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
    }

    public sealed class SubMesh
    {
        public int Material;
        public int[] Indices = Array.Empty<int>();
    }

    public sealed class MaterialInfo
    {
        public string Name = "";
        public string Texture = "";
        public Color Color;
        public float Smoothness;
    }

    public sealed class Clip
    {
        public string Name = "";
        public float Fps;
        public int Frames;
        public bool Loop;

        // Frame-major: index = frame * boneCount + bone.
        public Vector3[] Positions = Array.Empty<Vector3>();
        public Quaternion[] Rotations = Array.Empty<Quaternion>();
        public Vector3[] Scales = Array.Empty<Vector3>();

        /// <summary>
        /// Seconds from the first frame to the last. For example, 31 frames at 30 fps gives 30 / 30
        /// = 1 second. A one-frame clip still counts one interval, 1 / Fps, rather than zero.
        /// </summary>
        public float Duration => Mathf.Max(Frames - 1, 1) / Fps;
    }

    public string Key = "";
    public Bone[] Bones = Array.Empty<Bone>();
    public Matrix4x4[] BindPoses = Array.Empty<Matrix4x4>();

    public Vector3[] Positions = Array.Empty<Vector3>();
    public Vector3[] Normals = Array.Empty<Vector3>();
    public Vector2[] Uvs = Array.Empty<Vector2>();
    public BoneWeight[] Weights = Array.Empty<BoneWeight>();

    public SubMesh[] SubMeshes = Array.Empty<SubMesh>();
    public MaterialInfo[] Materials = Array.Empty<MaterialInfo>();

    /// <summary>Keyed by clip name, for looking up "Idle", "Walk", "Sit", and the rest.</summary>
    public Dictionary<string, Clip> Clips = new(StringComparer.Ordinal);

    /// <summary>
    /// Linear scan by exact, case-sensitive name that returns the first match, or -1 when there is
    /// none. The cost grows with the bone count, so it suits one-time lookups.
    /// </summary>
    public int BoneIndex(string name)
    {
        for (int i = 0; i < Bones.Length; i++)
            if (Bones[i].Name == name) return i;
        return -1;
    }

    // Reading

    public static PigModelData Load(string path)
    {
        using var stream = File.OpenRead(path);
        using var r = new BinaryReader(stream, Encoding.UTF8);

        // ReadBytes returns fewer bytes on a file shorter than four bytes, which also fails this
        // comparison instead of throwing.
        string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
        if (magic != "GPIG") throw new InvalidDataException($"{path} is not a .gpig file");

        int version = r.ReadUInt16();
        if (version != 1) throw new InvalidDataException($"{path}: unsupported .gpig version {version}");

        var data = new PigModelData();
        data.Key = ReadString(r);

        // ----- skeleton -----
        int boneCount = r.ReadUInt16();
        data.Bones = new Bone[boneCount];
        for (int i = 0; i < boneCount; i++)
        {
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
            var m = new Matrix4x4();
            // .gpig stores the matrix row by row.
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    m[row, col] = r.ReadSingle();
            data.BindPoses[i] = m;
        }

        // ----- mesh -----
        int vertexCount = (int)r.ReadUInt32();
        // All four per-vertex arrays share this one count. The data follows in separate blocks:
        // every position, then every normal, then every UV, then every weight, rather than one
        // record per vertex.
        data.Positions = new Vector3[vertexCount];
        data.Normals = new Vector3[vertexCount];
        data.Uvs = new Vector2[vertexCount];
        data.Weights = new BoneWeight[vertexCount];

        for (int i = 0; i < vertexCount; i++) data.Positions[i] = ReadVector3(r);
        for (int i = 0; i < vertexCount; i++) data.Normals[i] = ReadVector3(r);
        for (int i = 0; i < vertexCount; i++) data.Uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());

        for (int i = 0; i < vertexCount; i++)
        {
            // Each weight record is four UInt16 bone indices followed by four float weights, and
            // the indices point into Bones and BindPoses.
            int b0 = r.ReadUInt16(), b1 = r.ReadUInt16(), b2 = r.ReadUInt16(), b3 = r.ReadUInt16();
            data.Weights[i] = new BoneWeight
            {
                boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3,
                weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle(),
            };
        }

        int subMeshCount = r.ReadUInt16();
        data.SubMeshes = new SubMesh[subMeshCount];
        for (int i = 0; i < subMeshCount; i++)
        {
            // Material is an index into the Materials array, which is read later in the file.
            var sm = new SubMesh { Material = r.ReadUInt16() };
            int indexCount = (int)r.ReadUInt32();
            sm.Indices = new int[indexCount];
            for (int j = 0; j < indexCount; j++) sm.Indices[j] = (int)r.ReadUInt32();
            data.SubMeshes[i] = sm;
        }

        // ----- materials -----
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

        // ----- animations -----
        // Each clip is stored as full-strength poses, one per bone per frame.
        int clipCount = r.ReadUInt16();
        for (int c = 0; c < clipCount; c++)
        {
            var clip = new Clip
            {
                Name = ReadString(r),
                Fps = r.ReadSingle(),
                Frames = r.ReadUInt16(),
                Loop = r.ReadByte() != 0,
            };

            // Samples are stored frame by frame, with one record per bone in Bones order, and
            // position, rotation and scale sit together in each record. With 12 bones, frame 2 of
            // bone 5 is record 2 * 12 + 5 = 29.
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

            // A later clip with the same name replaces an earlier one, and names compare
            // ordinally, so case matters.
            data.Clips[clip.Name] = clip;
        }

        return data;
    }

    /// <summary>
    /// The length prefix is a UInt16 byte count, not a character count, so a string holds at most
    /// 65535 UTF-8 bytes.
    /// </summary>
    private static string ReadString(BinaryReader r)
        => Encoding.UTF8.GetString(r.ReadBytes((int)r.ReadUInt16()));

    private static Vector3 ReadVector3(BinaryReader r)
        => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    private static Quaternion ReadQuaternion(BinaryReader r)
        => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
