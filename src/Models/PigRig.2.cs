/*
 * Builds per-pig Unity objects from a .gpig model: a bone Transform tree and a SkinnedMeshRenderer
 * that draws a shared mesh with shared materials. Create first asks GetShared for the parsed data,
 * mesh and materials of a model key. GetShared loads them from the folder's model.gpig on the
 * first request and caches the result, including failures, in a static dictionary. Create then
 * makes fresh bone objects in file order, wires them into a new renderer and sets fixed culling
 * bounds. ResetToRest and Bone use that same bone order, which matches the indices in the clips
 * and skin weights.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.Visuals;
using UnityEngine;

namespace GuineaPigsAndTreats.Models;

/// <summary>
/// A parsed .gpig model, with its mesh and bone hierarchy built as Unity objects.
///
/// The parsed data, mesh and materials are loaded once per kind of pig and shared;
/// each rig gets its own bones and renderer.
/// </summary>
internal sealed class PigRig : MonoBehaviour
{
    /// <summary>
    /// Keyed only by model key, so the folder matters only on the first request for a key. A null
    /// entry records a failed or missing load.
    /// </summary>
    private static readonly Dictionary<string, Shared> s_cache = new();

    private sealed class Shared
    {
        public PigModelData Data;
        public Mesh Mesh;
        public Material[] Materials = Array.Empty<Material>();
    }

    public PigModelData Data { get; private set; }
    public Transform[] Bones { get; private set; } = Array.Empty<Transform>();
    public SkinnedMeshRenderer Renderer { get; private set; }

    /// <summary>
    /// Returns null when the model has no bone of that name.
    /// </summary>
    public Transform Bone(string name)
    {
        int i = Data.BoneIndex(name);
        return i >= 0 ? Bones[i] : null;
    }

    /// <summary>
    /// Build a rig from its definition.
    /// </summary>
    public static PigRig Create(Transform parent, PigDefinition def)
        => Create(parent, def.Key, PigAssets.Folder(def));

    /// <summary>
    /// Build a rig from a loaded model.
    /// </summary>
    public static PigRig Create(Transform parent, string key, string folder)
    {
        // Null means this key's model could not be loaded, and Create passes that on instead of
        // building an empty rig.
        var shared = GetShared(key, folder);
        if (shared == null) return null;

        var root = new GameObject("Rig");
        root.transform.SetParent(parent, false);
        var rig = root.AddComponent<PigRig>();
        rig.Data = shared.Data;

        // ----- skeleton -----
        var bones = new Transform[shared.Data.Bones.Length];
        // Each bone is parented to an entry already in the array, so parents must precede
        // children. A negative Parent attaches the bone to the rig root.
        for (int i = 0; i < bones.Length; i++)
        {
            var src = shared.Data.Bones[i];
            var t = new GameObject(src.Name).transform;
            t.SetParent(src.Parent >= 0 ? bones[src.Parent] : root.transform, false);
            t.localPosition = src.Position;
            t.localRotation = src.Rotation;
            t.localScale = src.Scale;
            bones[i] = t;
        }
        rig.Bones = bones;

        // ----- mesh -----
        var meshGo = new GameObject("Mesh");
        meshGo.transform.SetParent(root.transform, false);
        var smr = meshGo.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = shared.Mesh;
        smr.bones = bones;
        // The first bone becomes the root bone, so a model needs at least one bone.
        smr.rootBone = bones[0];
        smr.sharedMaterials = shared.Materials;
        smr.quality = SkinQuality.Bone4;
        smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        // With this off, culling uses the fixed localBounds set below instead of bounds recomputed
        // from the animated bones, which is why those bounds get extra room.
        smr.updateWhenOffscreen = false;

        // Bounds covering the mesh in its rest pose, with margin for the clips that reach
        // further out, expressed relative to the root bone.
        var b = shared.Mesh.bounds;
        // Expand adds 0.25 to the size on each axis, moving each face out by 0.125. The centre is
        // mapped from rig-root space through world space into the root bone's space while the
        // bones still hold the rest pose just assigned. The size is used as it stands.
        b.Expand(0.25f);
        smr.localBounds = new Bounds(
            bones[0].InverseTransformPoint(root.transform.TransformPoint(b.center)),
            b.size);

        rig.Renderer = smr;
        return rig;
    }

    /// <summary>Snap back to the rest pose.</summary>
    public void ResetToRest()
    {
        // Walks the same indices as Create, so Bones[i] always pairs with Data.Bones[i].
        for (int i = 0; i < Bones.Length; i++)
        {
            var src = Data.Bones[i];
            Bones[i].localPosition = src.Position;
            Bones[i].localRotation = src.Rotation;
            Bones[i].localScale = src.Scale;
        }
    }

    private static Shared GetShared(string key, string folder)
    {
        // A cached null is returned as is, so a model that failed once is neither retried nor
        // logged again.
        if (s_cache.TryGetValue(key, out var cached))
            return cached;

        Shared shared = null;
        string path = Path.Combine(folder, "model.gpig");

        if (File.Exists(path))
        {
            // Any exception from parsing, mesh building or material building ends here, leaving
            // shared null. A truncated file or a bad material index therefore becomes a logged
            // error and a cached miss.
            try
            {
                var data = PigModelData.Load(path);
                shared = new Shared
                {
                    Data = data,
                    Mesh = BuildMesh(data),
                    Materials = BuildMaterials(data, folder),
                };
                Plugin.Log.LogInfo($"Loaded {key} model: {data.Bones.Length} bones, " +
                                   $"{data.Positions.Length} vertices, {data.Clips.Count} clips");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not load {path}: {e}");
            }
        }
        else
        {
            Plugin.Log.LogWarning($"No model for {key} at {path}.");
        }

        // Written on success and failure alike, which is what stops repeated load attempts.
        s_cache[key] = shared;
        return shared;
    }

    private static Mesh BuildMesh(PigModelData data)
    {
        // The index format is chosen before any triangles are set so it can hold every index. The
        // cut-off sits a little below the 65535 limit of 16-bit indices.
        var mesh = new Mesh { name = "GuineaPig_" + data.Key };

        // Large meshes need 32-bit indices.
        mesh.indexFormat = data.Positions.Length > 65000
            ? UnityEngine.Rendering.IndexFormat.UInt32
            : UnityEngine.Rendering.IndexFormat.UInt16;

        // Vertices go first because Unity sizes the mesh from them, and every other per-vertex
        // array must match that length.
        mesh.vertices = data.Positions;
        mesh.normals = data.Normals;
        mesh.uv = data.Uvs;
        mesh.boneWeights = data.Weights;
        mesh.bindposes = data.BindPoses;

        // Sub-mesh i becomes mesh sub-mesh i, which lines up with material slot i. Bounds are
        // skipped per call and computed once afterwards.
        mesh.subMeshCount = data.SubMeshes.Length;
        for (int i = 0; i < data.SubMeshes.Length; i++)
            mesh.SetTriangles(data.SubMeshes[i].Indices, i, calculateBounds: false);

        mesh.RecalculateBounds();
        // Tangents are derived from the positions, normals and UVs already set.
        mesh.RecalculateTangents();

        // Upload to the GPU and release the CPU-side copy.
        mesh.UploadMeshData(markNoLongerReadable: true);

        // After the upload, scripts can no longer read the vertex arrays back from the mesh, and
        // Create reads only its bounds.
        return mesh;
    }

    /// <summary>
    /// Turn .gpig materials into ones the game can draw; see <see cref="PeakMaterials"/>.
    /// </summary>
    internal static Material[] BuildMaterials(PigModelData data, string folder)
    {
        // There is one material per sub-mesh rather than per .gpig material, so two sub-meshes
        // naming the same material get separate Material objects.
        var materials = new Material[data.SubMeshes.Length];

        for (int i = 0; i < data.SubMeshes.Length; i++)
        {
            var info = data.Materials[data.SubMeshes[i].Material];

            Texture2D texture = null;
            if (!string.IsNullOrEmpty(info.Texture))
            {
                // Texture paths are relative to the model folder. A missing file, or bytes
                // LoadImage cannot decode, leave texture null and fall through to a solid colour.
                string path = Path.Combine(folder, info.Texture);
                if (File.Exists(path))
                {
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true)
                    {
                        name = info.Texture,
                    };
                    // LoadImage sizes the texture from the file itself.
                    if (texture.LoadImage(File.ReadAllBytes(path)))
                    {
                        texture.wrapMode = TextureWrapMode.Clamp;
                        texture.anisoLevel = 2;
                    }
                    else
                    {
                        texture = null;
                    }
                }
            }

            // Solid materials take the stored colour converted with Color.gamma. Textured ones are
            // named from the model key and material name.
            materials[i] = texture != null
                ? PeakMaterials.Textured(texture, info.Smoothness, data.Key + "_" + info.Name)
                : PeakMaterials.Solid(info.Color.gamma, info.Smoothness);
        }

        return materials;
    }
}
