/*
 * Loads a rig-less model.gpig once per key, caches its mesh and materials, and gives each Create
 * call a new child object that renders them. A failed or missing load is cached as null, so later
 * Create calls for that key return null without reading the disk again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace GuineaPigsAndTreats.Models;

/// <summary>
/// A .gpig model without a rig. The mesh and its materials are built once per key and shared
/// by every instance. No collider is added.
/// </summary>
internal static class StaticModel
{
    /// <summary>
    /// One cache entry; every renderer for a key uses these same objects, so changing one changes
    /// them all.
    /// </summary>
    private sealed class Shared
    {
        public Mesh Mesh;
        public Material[] Materials = System.Array.Empty<Material>();
    }

    /// <summary>
    /// Keyed by key alone: the folder is read only on the first request for a key.
    /// </summary>
    private static readonly Dictionary<string, Shared> s_cache = new();

    /// <summary>
    /// Returns null when the key's model could not be loaded; the new object takes the parent's
    /// layer and sits at its local origin.
    /// </summary>
    public static MeshRenderer Create(Transform parent, string key, string folder)
    {
        var shared = GetShared(key, folder);
        if (shared == null) return null;

        var model = new GameObject("Model");
        model.transform.SetParent(parent, worldPositionStays: false);
        model.layer = parent.gameObject.layer;

        model.AddComponent<MeshFilter>().sharedMesh = shared.Mesh;
        var renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = shared.Materials;
        renderer.shadowCastingMode = ShadowCastingMode.On;
        return renderer;
    }

    private static Shared GetShared(string key, string folder)
    {
        if (s_cache.TryGetValue(key, out var shared)) return shared;

        shared = null;
        var path = Path.Combine(folder, "model.gpig");
        if (File.Exists(path))
        {
            try
            {
                var data = PigModelData.Load(path);
                shared = new Shared
                {
                    Mesh = BuildMesh(data, key),
                    Materials = PigRig.BuildMaterials(data, folder),
                };
                Plugin.Verbose($"Loaded {key} model: {data.Positions.Length} vertices, bounds {shared.Mesh.bounds.size}");
            }
            catch (Exception e) { Plugin.Log.LogError($"Could not load {path}: {e}"); }
        }
        else Plugin.Log.LogWarning($"No model for {key} at {path}.");

        s_cache[key] = shared;   // a bad model is remembered too, or every pig would retry and log again
        return shared;
    }

    private static Mesh BuildMesh(PigModelData data, string key)
    {
        var mesh = new Mesh { name = key };
        // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit
        // indices.
        mesh.indexFormat = data.Positions.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.vertices = data.Positions;
        mesh.normals = data.Normals;
        mesh.uv = data.Uvs;
        mesh.subMeshCount = data.SubMeshes.Length;
        for (var i = 0; i < data.SubMeshes.Length; i++)
            mesh.SetTriangles(data.SubMeshes[i].Indices, i, calculateBounds: false);
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        // The CPU-side copy stays readable after upload.
        mesh.UploadMeshData(markNoLongerReadable: false);
        return mesh;
    }
}
