/*
 * Builds an unskinned MeshRenderer from a .gpig model, loading each model once per key and sharing
 * its mesh and default materials among all its instances. GetShared caches whatever it gets,
 * including null after a missing file or a failed load, so a broken model is reported once and
 * afterwards just yields null. Create copies the cached material array before letting the caller
 * swap slots by their captured material name, so each instance keeps its own replacements.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace GuineaPigsAndTreats.Models;

/// <summary>
/// Unskinned counterpart to <see cref="PigRig"/>: a captured .gpig mesh drawn with a
/// MeshRenderer, where any material slot can be swapped by its captured name.
/// </summary>
internal static class StaticModel
{
    private sealed class Shared
    {
        public Mesh Mesh = null!;
        public Material[] Materials = System.Array.Empty<Material>();
        public string[] MaterialNames = System.Array.Empty<string>();
    }

    /// <summary>
    /// Keyed by key alone, so a later call with the same key but another folder or linear flag gets
    /// the first result.
    /// </summary>
    private static readonly Dictionary<string, Shared?> s_cache = new Dictionary<string, Shared?>();

    public static MeshRenderer? Create(
        Transform parent, string key, string folder,
        System.Func<string /*captured material name*/, Material?>? replace = null,
        bool linear = false)
    {
        var shared = GetShared(key, folder, linear);
        if (shared == null) return null;

        var go = new GameObject("Model");
        go.transform.SetParent(parent, false);
        // The model takes its parent's layer, so layer-based rendering and culling treat it the
        // same as the parent.
        go.layer = parent.gameObject.layer;
        go.AddComponent<MeshFilter>().sharedMesh = shared.Mesh;
        var mr = go.AddComponent<MeshRenderer>();
        var materials = (Material[])shared.Materials.Clone();
        if (replace != null)
            for (int i = 0; i < materials.Length; i++)
                materials[i] = replace(shared.MaterialNames[i]) ?? materials[i];
        mr.sharedMaterials = materials;
        mr.shadowCastingMode = ShadowCastingMode.On;
        return mr;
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
                    Mesh = BuildMesh(data, key),
                    Materials = PigRig.BuildMaterials(data, folder, linear),
                    MaterialNames = data.SubMeshes.Select(m => data.Materials[m.Material].Name).ToArray(),
                };
                Plugin.Verbose($"Loaded {key} model: {data.Positions.Length} vertices, bounds {shared.Mesh.bounds.size}");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Could not load {path}: {e}");
            }
        }
        else Plugin.Log.LogWarning($"No model for {key} at {path}.");

        s_cache[key] = shared;
        return shared;
    }

    private static Mesh BuildMesh(PigModelData data, string key)
    {
        // Unlike PigRig's mesh, this one sets no bone weights or bind poses and keeps the UVs as
        // captured.
        var mesh = new Mesh
        {
            name = key,
            indexFormat = data.Positions.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            vertices = data.Positions,
            normals = data.Normals,
            uv = data.Uvs,
            subMeshCount = data.SubMeshes.Length,
        };
        for (int i = 0; i < data.SubMeshes.Length; i++) mesh.SetTriangles(data.SubMeshes[i].Indices, i, false);
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        // Passing false keeps the CPU-side copy of the mesh, so its data stays readable after the
        // upload.
        mesh.UploadMeshData(false);
        return mesh;
    }
}
