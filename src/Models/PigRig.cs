using System.Collections.Generic;
using System.IO;
using GuineaPigsAndTreats.Pigs;
using UnityEngine;
using UnityEngine.Rendering;

namespace GuineaPigsAndTreats.Models;

/// <summary>
/// Everything that is drawn and animated as a guinea pig.
///
/// A rig is one GameObject per captured bone (so <see cref="Bones"/> lines up with
/// <see cref="PigModelData.BindPoses"/>) with a SkinnedMeshRenderer bound to them.
/// </summary>
internal sealed class PigRig : MonoBehaviour
{
    public PigModelData Data { get; private set; } = null!;
    public SkinnedMeshRenderer Renderer { get; private set; } = null!;
    public Transform[] Bones { get; private set; } = System.Array.Empty<Transform>();

    /// <summary>
    /// Null when no bone has that name.
    /// </summary>
    public Transform? Bone(string name)
    {
        int i = Data.BoneIndex(name);
        return i < 0 ? null : Bones[i];
    }

    /// <summary>Builds the rig for one pig variant.</summary>
    public static PigRig? Create(Transform parent, PigDefinition def)
    {
        // Pig variants always decode their textures as linear.
        var (key, folder) = PigAssets.Model(def);
        return Create(parent, key, folder, true);
    }

    /// <param name="linear">Decode the textures as linear.</param>
    public static PigRig? Create(Transform parent, string key, string folder, bool linear = false)
    {
        // The cache is keyed by key alone, so the folder and linear flag of the first call decide
        // the mesh and materials for every later rig with that key. Only the bone transforms and
        // the renderer belong to each rig.
        var shared = GetShared(key, folder, linear);
        // A failed load is cached as null as well, so it is neither retried nor logged again.
        if (shared == null) return null;

        var root = new GameObject("Rig");
        root.transform.SetParent(parent, false);
        var rig = root.AddComponent<PigRig>();
        rig.Data = shared.Data;

        var bones = new Transform[shared.Data.Bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            var b = shared.Data.Bones[i];
            var t = new GameObject(b.Name).transform;
            // SetParent with false keeps the captured local values as given. bones[b.Parent] must
            // already exist, which requires each parent index to be lower than its child's.
            t.SetParent(b.Parent >= 0 ? bones[b.Parent] : root.transform, false);
            t.localPosition = b.Position;
            t.localRotation = b.Rotation;
            t.localScale = b.Scale;
            bones[i] = t;
        }
        rig.Bones = bones;

        var meshGo = new GameObject("Mesh");
        meshGo.transform.SetParent(root.transform, false);
        var smr = meshGo.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = shared.Mesh;
        smr.bones = bones;
        // Bone 0 is taken as the root bone, so the model needs at least one bone.
        smr.rootBone = bones[0];
        smr.sharedMaterials = shared.Materials;
        // Four influences per vertex, matching the four weights in each BoneWeight.
        smr.quality = SkinQuality.Bone4;
        smr.shadowCastingMode = ShadowCastingMode.On;
        smr.updateWhenOffscreen = false;

        // The skin deforms the mesh well outside its bind-pose bounds, and a stale bounds would
        // have the game frustum-culling the pig while it is visible.
        var bounds = shared.Mesh.bounds;
        bounds.Expand(0.25f);
        // localBounds is in root-bone space, so the centre is moved from rig space into bone 0's
        // space. The mesh object sits at the rig root with an identity transform. Expand(0.25f)
        // grows the size by 0.25 in total, 0.125 on each side.
        smr.localBounds = new Bounds(bones[0].InverseTransformPoint(root.transform.TransformPoint(bounds.center)), bounds.size);
        rig.Renderer = smr;
        return rig;
    }

    /// <summary>Drops every local pose back to its bind pose, ready for an overlay clip.</summary>
    public void ResetToRest()
    {
        // Bones and Data.Bones share one order.
        for (int i = 0; i < Bones.Length; i++)
        {
            var b = Data.Bones[i];
            Bones[i].localPosition = b.Position;
            Bones[i].localRotation = b.Rotation;
            Bones[i].localScale = b.Scale;
        }
    }

    private static readonly Dictionary<string, Shared?> s_cache = new Dictionary<string, Shared?>();

    private sealed class Shared
    {
        public PigModelData Data = null!;
        public Mesh Mesh = null!;
        public Material[] Materials = System.Array.Empty<Material>();
    }

    private static Shared? GetShared(string key, string folder, bool linear)
    {
        if (s_cache.TryGetValue(key, out var cached)) return cached;

        Shared? shared = null;
        var path = Path.Combine(folder, "model.gpig");
        if (File.Exists(path))
        {
            try
            {
                var data = PigModelData.Load(path);
                shared = new Shared
                {
                    Data = data,
                    Mesh = BuildMesh(data),
                    Materials = BuildMaterials(data, folder, linear),
                };
                Plugin.Log.LogInfo($"Loaded {key} model: {data.Bones.Length} bones, {data.Positions.Length} vertices, {data.Clips.Count} clips");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Could not load {path}: {e}");
            }
        }
        else
        {
            Plugin.Log.LogWarning($"No model for {key} at {path}.");
        }

        s_cache[key] = shared;
        return shared;
    }

    private static Mesh BuildMesh(PigModelData data)
    {
        var mesh = new Mesh
        {
            name = "GuineaPig_" + data.Key,
            indexFormat = data.Positions.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            vertices = data.Positions,
            normals = data.Normals,
            uv = WithEyeUvs(data),
            boneWeights = data.Weights,
            bindposes = data.BindPoses,
            subMeshCount = data.SubMeshes.Length,
        };
        // Bounds are skipped per sub-mesh and computed once below, after all triangles are set.
        for (int i = 0; i < data.SubMeshes.Length; i++) mesh.SetTriangles(data.SubMeshes[i].Indices, i, false);
        mesh.RecalculateBounds();
        // Tangents need the normals and UVs already assigned above.
        mesh.RecalculateTangents();
        // True frees the CPU copy, so this shared mesh can no longer be read from script.
        mesh.UploadMeshData(true);
        return mesh;
    }

    /// <summary>
    /// Replaces the UVs of the eye sub-meshes with a flat projection per eyeball, taken along
    /// z and y around that eyeball's centre, so each eye spans the full 0..1 UV range.
    /// </summary>
    private static Vector2[] WithEyeUvs(PigModelData data)
    {
        // Cloned because Data is shared between rigs and must keep the captured UVs.
        var uvs = (Vector2[])data.Uvs.Clone();
        for (int s = 0; s < data.SubMeshes.Length; s++)
        {
            // Uses the same case-insensitive "eyes" test as BuildMaterials, so re-projected UVs
            // and the eye material always go to the same sub-meshes.
            if (!data.Materials[data.SubMeshes[s].Material].Name.ToLowerInvariant().Contains("eyes")) continue;
            // A set, because triangles share vertices and each vertex should be counted once in
            // the centre.
            var eyeVertices = new HashSet<int>(data.SubMeshes[s].Indices);
            foreach (float side in new[] { -1f, 1f })
            {
                var vertices = new List<int>();
                Vector3 centre = Vector3.zero;
                foreach (var v in eyeVertices)
                {
                    // Mathf.Sign returns 1 for 0, so vertices exactly on x = 0 join the positive
                    // side.
                    if (Mathf.Sign(data.Positions[v].x) != side) continue;
                    vertices.Add(v);
                    centre += data.Positions[v];
                }
                if (vertices.Count == 0) continue;
                centre /= vertices.Count;

                // One eyeball at a time: an eye and its mirror share almost all their y, so the
                // vertical extent is measured over this side alone.
                float depth = 1e-5f, height = 1e-5f;
                // The 1e-5 floor keeps the division below finite for an eye that is flat along an
                // axis.
                foreach (var v in vertices)
                {
                    depth = Mathf.Max(depth, Mathf.Abs(data.Positions[v].z - centre.z));
                    height = Mathf.Max(height, Mathf.Abs(data.Positions[v].y - centre.y));
                }
                foreach (var v in vertices)
                {
                    var p = data.Positions[v] - centre;
                    // The furthest vertex lands on 0 or 1. For example, with depth 0.02, a vertex
                    // 0.01 ahead of the centre gets u = 0.75.
                    uvs[v] = new Vector2(0.5f + 0.5f * p.z / depth, 0.5f + 0.5f * p.y / height);
                }
            }
        }
        return uvs;
    }

    /// <summary>
    /// One material per sub-mesh: the eyes get the eye material, slots with a texture file a
    /// textured PEAK material, and everything else a solid colour.
    /// </summary>
    internal static Material[] BuildMaterials(PigModelData data, string folder, bool linear = false)
    {
        var materials = new Material[data.SubMeshes.Length];
        for (int i = 0; i < data.SubMeshes.Length; i++)
        {
            // The array follows sub-mesh order, which is how Unity pairs materials with
            // sub-meshes, not material order.
            var info = data.Materials[data.SubMeshes[i].Material];
            if (info.Name.ToLowerInvariant().Contains("eyes"))
            {
                // The eye slot keeps only the captured smoothness; its colour and texture are not
                // used.
                materials[i] = CoatTextures.EyeMaterial(EyeColor.Dark, info.Smoothness);
                continue;
            }
            Texture2D? texture = null;
            if (!string.IsNullOrEmpty(info.Texture))
            {
                var file = Path.Combine(folder, info.Texture);
                if (File.Exists(file))
                {
                    // The 2x2 size is a placeholder: LoadImage resizes the texture to the image.
                    // The linear flag decides whether it is sampled as linear or sRGB.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = info.Texture };
                    if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(file)))
                    {
                        // An image that won't decode falls back to the solid colour instead of
                        // failing the load.
                        texture = null;
                    }
                    else
                    {
                        texture.wrapMode = TextureWrapMode.Clamp;
                        texture.anisoLevel = 2;
                    }
                }
            }
            materials[i] = texture != null
                ? GuineaPigsAndTreats.Visuals.PeakMaterials.Textured(
                    texture, info.Smoothness, data.Key + "_" + info.Name)
                : GuineaPigsAndTreats.Visuals.PeakMaterials.Solid(
                    info.Color.gamma, info.Smoothness,
                    linear);
        }
        return materials;
    }
}
