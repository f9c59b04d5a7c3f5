using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using GuineaPigsAndTreats.Models;
using GuineaPigsAndTreats.Visuals;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GuineaPigsAndTreats.Pigs;

/// <summary>
/// The painted coat of a custom pig, and the only way into CoatPainter. Dress walks the UV
/// triangles of the rig's fur slots texel by texel, finds the model point under each texel and
/// paints the coat there. The work is queued and Pump does a slice of it each frame; a finished
/// coat is kept per look and put on every rig that wears that look.
/// </summary>
internal static class CoatTextures
{
    private const int FullSize = 512;
    /// <summary>The creator's preview is repainted on every change, so it is painted smaller.</summary>
    private const int PreviewSize = 256;
    /// <summary>
    /// Texels up to this far outside a triangle are painted too when nothing else covers them, so
    /// filtering across a UV seam reads coat rather than background.
    /// </summary>
    private const float Pad = 2f;
    /// <summary>What Pump may spend on painting per frame.</summary>
    private const double SliceSeconds = 0.003;

    /// <summary>Fur is every slot but the eyes, the parts with a colour of their own and these.</summary>
    private static readonly string[] s_kept = { "teeth", "tongue", "claw" };

    private static readonly Dictionary<string, Texture2D> s_coats = new();
    private static readonly Dictionary<(Texture2D, float), Material> s_materials = new();
    /// <summary>The materials around the latest preview coat; the studio shows one preview at a time.</summary>
    private static readonly List<Material> s_previewMaterials = new();
    private static readonly List<Job> s_jobs = new();
    /// <summary>Coats that were ready at once, handed to their callers on the next Pump.</summary>
    private static readonly List<(Action<Texture2D> onCoat, Texture2D coat)> s_ready = new();

    private enum Slot { Coat, Eyes, Kept, Muzzle, Legs, NosePaws, Ears, Whiskers }

    private sealed class Job
    {
        public string Key = "";
        public PigLook Look = null!;
        public bool Preview;
        public int Size;
        public Vector2[] Uvs = null!;
        /// <summary>Each vertex in the painter's unit space.</summary>
        public Vector3[] Points = null!;
        /// <summary>Vertex indices of the fur triangles, three a triangle.</summary>
        public int[] Triangles = null!;
        public Color32[] Pixels = null!;
        /// <summary>Per texel: 2 inside a triangle, 1 padding, 0 background.</summary>
        public byte[] Cover = null!;
        public int Triangle, Row = -1;
        public double[] A = null!, B = null!, W = null!;
        public readonly double[] Rgb = new double[3];
        public readonly List<(PigRig rig, Action<Texture2D>? onCoat)> Waiting = new();
    }

    /// <summary>"&lt;plugin&gt;/Bodies": one folder per body that no stock pig has, e.g. "&lt;plugin&gt;/Bodies/Teddy".</summary>
    public static string BodiesFolder =>
        Path.Combine(Path.GetDirectoryName(typeof(CoatTextures).Assembly.Location) ?? "", "Bodies");

    public static Material EyeMaterial(EyeColor eyes, float smoothness) =>
        PeakMaterials.Solid(ToColor(CoatPainter.ExtrasFor(new PigLook { Eyes = eyes }).Eyes), smoothness, true);

    /// <summary>
    /// Puts the look on the rig: eyes and the solid parts at once, the fur in the first colour until
    /// its coat is painted. onCoat gets the coat on a later Pump, never during this call. A preview
    /// coat is not cached and belongs to the caller.
    /// </summary>
    public static void Dress(PigRig rig, PigLook look, bool preview = false, Action<Texture2D>? onCoat = null)
    {
        PigModelData data = rig.Data;
        CoatPainter.Extras extras = CoatPainter.ExtrasFor(look);
        Material[] materials = (Material[])rig.Renderer.sharedMaterials.Clone();
        for (int i = 0; i < materials.Length && i < data.SubMeshes.Length; i++)
        {
            var info = data.Materials[data.SubMeshes[i].Material];
            Slot slot = SlotOf(info.Name);
            double[]? colour = slot switch
            {
                Slot.Coat => Doubles(PigLook.Rgb(look.Color1)),
                Slot.Muzzle => extras.Muzzle,
                Slot.Legs => extras.Legs,
                Slot.NosePaws => extras.NosePaws,
                Slot.Ears => extras.Ears,
                Slot.Whiskers => extras.Whiskers,
                _ => null,
            };
            if (slot == Slot.Eyes) materials[i] = EyeMaterial(look.Eyes, info.Smoothness);
            else if (colour != null) materials[i] = PeakMaterials.Solid(ToColor(colour), info.Smoothness, true);
        }
        rig.Renderer.sharedMaterials = materials;

        string key = look.CacheKey;
        if (!preview && s_coats.TryGetValue(key, out Texture2D done) && done != null)
        {
            PutOn(rig, done, false);
            if (onCoat != null) s_ready.Add((onCoat, done));
            return;
        }
        // Rigs that wear the same saved look wait on one painting.
        Job? job = preview ? null : s_jobs.Find(j => !j.Preview && j.Key == key);
        if (job == null) s_jobs.Add(job = NewJob(data, look.Clone(), key, preview));
        job.Waiting.Add((rig, onCoat));
    }

    /// <summary>Paints for a few milliseconds, finishing coats as they are done.</summary>
    public static void Pump()
    {
        if (s_ready.Count > 0)
        {
            var ready = s_ready.ToArray();
            s_ready.Clear();
            foreach (var (onCoat, coat) in ready) onCoat(coat);
        }
        long end = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * SliceSeconds);
        while (s_jobs.Count > 0 && Stopwatch.GetTimestamp() < end)
        {
            Job job = s_jobs[0];
            // A preview that nothing shows any more is dropped; a saved look is finished for the
            // cache.
            if (job.Preview && job.Waiting.TrueForAll(w => w.rig == null))
                s_jobs.RemoveAt(0);
            else if (!PaintRow(job))
            {
                s_jobs.RemoveAt(0);
                Finish(job);
            }
        }
    }

    private static Job NewJob(PigModelData data, PigLook look, string key, bool preview)
    {
        var triangles = new List<int>();
        Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
        foreach (var sub in data.SubMeshes)
        {
            if (SlotOf(data.Materials[sub.Material].Name) != Slot.Coat) continue;
            triangles.AddRange(sub.Indices);
            foreach (int v in sub.Indices)
            {
                min = Vector3.Min(min, data.Positions[v]);
                max = Vector3.Max(max, data.Positions[v]);
            }
        }
        // The painter's unit space spans the fur: x across it from -1 to 1, y from the nose (-1)
        // to the rump (1), z from the feet (0) to the top of the back (1). The model faces +z with
        // y up.
        Vector3 centre = (min + max) * 0.5f;
        Vector3 half = Vector3.Max((max - min) * 0.5f, Vector3.one * 1e-6f);
        var points = new Vector3[data.Positions.Length];
        for (int v = 0; v < points.Length; v++)
        {
            Vector3 p = data.Positions[v];
            points[v] = new Vector3((p.x - centre.x) / half.x, (centre.z - p.z) / half.z, (p.y - min.y) / (2f * half.y));
        }

        int size = preview ? PreviewSize : FullSize;
        var job = new Job
        {
            Key = key, Look = look, Preview = preview, Size = size, Uvs = data.Uvs, Points = points,
            Triangles = triangles.ToArray(), Pixels = new Color32[size * size], Cover = new byte[size * size],
            A = Doubles(PigLook.Rgb(look.Color1)), B = Doubles(PigLook.Rgb(look.Color2)), W = Doubles(PigLook.Rgb(look.Color3)),
        };
        // The background is the first colour, so what mipmaps blend in from it is not black.
        Array.Fill(job.Pixels, ToColor32(job.A));
        return job;
    }

    /// <summary>Paints the next texel row of the current triangle; false once every triangle is done.</summary>
    private static bool PaintRow(Job job)
    {
        for (; job.Triangle + 2 < job.Triangles.Length; job.Triangle += 3, job.Row = -1)
        {
            int ia = job.Triangles[job.Triangle], ib = job.Triangles[job.Triangle + 1], ic = job.Triangles[job.Triangle + 2];
            Vector2 a = job.Uvs[ia] * job.Size, b = job.Uvs[ib] * job.Size, c = job.Uvs[ic] * job.Size;
            float area = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
            int y0 = Math.Max(0, (int)Math.Floor(Math.Min(a.y, Math.Min(b.y, c.y)) - Pad));
            int y1 = Math.Min(job.Size - 1, (int)Math.Ceiling(Math.Max(a.y, Math.Max(b.y, c.y)) + Pad));
            if (Math.Abs(area) < 1e-8f || y0 > y1) continue;
            int y = Math.Max(job.Row, y0);
            if (y > y1) continue;
            job.Row = y + 1;

            int x0 = Math.Max(0, (int)Math.Floor(Math.Min(a.x, Math.Min(b.x, c.x)) - Pad));
            int x1 = Math.Min(job.Size - 1, (int)Math.Ceiling(Math.Max(a.x, Math.Max(b.x, c.x)) + Pad));
            // Pad texels past an edge, in the weight of the corner facing it.
            float absArea = Math.Abs(area);
            float padA = Pad * (c - b).magnitude / absArea, padB = Pad * (a - c).magnitude / absArea, padC = Pad * (b - a).magnitude / absArea;
            Vector3 pa = job.Points[ia], pb = job.Points[ib], pc = job.Points[ic];
            float py = y + 0.5f;
            for (int x = x0; x <= x1; x++)
            {
                float px = x + 0.5f;
                float wa = ((c.x - b.x) * (py - b.y) - (c.y - b.y) * (px - b.x)) / area;
                float wb = ((a.x - c.x) * (py - c.y) - (a.y - c.y) * (px - c.x)) / area;
                float wc = 1f - wa - wb;
                byte cover = wa >= 0f && wb >= 0f && wc >= 0f ? (byte)2
                    : wa >= -padA && wb >= -padB && wc >= -padC ? (byte)1 : (byte)0;
                int index = y * job.Size + x;
                if (cover <= job.Cover[index]) continue;
                job.Cover[index] = cover;
                // Outside the triangle the weights run on past it, which is what padding wants.
                Vector3 p = pa * wa + pb * wb + pc * wc;
                CoatPainter.Coat(p.x, p.y, p.z, job.Look, job.A, job.B, job.W, job.Rgb);
                job.Pixels[index] = ToColor32(job.Rgb);
            }
            return true;
        }
        return false;
    }

    private static void Finish(Job job)
    {
        // Linear like the pig models' own textures: the painter's values are read as they are.
        var coat = new Texture2D(job.Size, job.Size, TextureFormat.RGBA32, true, true)
        {
            name = "GuineaPig coat " + job.Key,
            wrapMode = TextureWrapMode.Clamp,
            anisoLevel = 2,
        };
        coat.SetPixels32(job.Pixels);
        coat.Apply(true);
        if (job.Preview)
        {
            foreach (Material m in s_previewMaterials) Object.Destroy(m);
            s_previewMaterials.Clear();
        }
        else s_coats[job.Key] = coat;
        foreach (var (rig, onCoat) in job.Waiting)
        {
            if (rig != null) PutOn(rig, coat, job.Preview);
            onCoat?.Invoke(coat);
        }
    }

    /// <summary>The coat goes on every fur slot, at that slot's smoothness.</summary>
    private static void PutOn(PigRig rig, Texture2D coat, bool preview)
    {
        PigModelData data = rig.Data;
        Material[] materials = (Material[])rig.Renderer.sharedMaterials.Clone();
        for (int i = 0; i < materials.Length && i < data.SubMeshes.Length; i++)
        {
            var info = data.Materials[data.SubMeshes[i].Material];
            if (SlotOf(info.Name) != Slot.Coat) continue;
            float smoothness = Mathf.Round(info.Smoothness * 100f) / 100f;
            if (preview)
                s_previewMaterials.Add(materials[i] = PeakMaterials.Textured(coat, smoothness, coat.name));
            else if (!s_materials.TryGetValue((coat, smoothness), out Material m) || m == null)
                s_materials[(coat, smoothness)] = materials[i] = PeakMaterials.Textured(coat, smoothness, coat.name);
            else materials[i] = m;
        }
        rig.Renderer.sharedMaterials = materials;
    }

    /// <summary>What a material slot is, by its name. The eyes test is PigRig's.</summary>
    private static Slot SlotOf(string name)
    {
        string n = name.ToLowerInvariant();
        if (n.Contains("eyes")) return Slot.Eyes;
        if (n.Contains("whisker")) return Slot.Whiskers;
        if (n.Contains("muzzle")) return Slot.Muzzle;
        if (n.Contains("nose") || n.Contains("paw") || n.Contains("feet") || n.Contains("foot")) return Slot.NosePaws;
        if (n.Contains("ear")) return Slot.Ears;
        if (n.Contains("leg")) return Slot.Legs;
        return Array.Exists(s_kept, n.Contains) ? Slot.Kept : Slot.Coat;
    }

    private static double[] Doubles(float[] c) => new double[] { c[0], c[1], c[2] };

    private static Color ToColor(double[] c) => new Color((float)c[0], (float)c[1], (float)c[2]);

    private static Color32 ToColor32(double[] c) =>
        new Color32(ToByte(c[0]), ToByte(c[1]), ToByte(c[2]), 255);

    private static byte ToByte(double v) => (byte)Math.Round(Math.Clamp(v, 0.0, 1.0) * 255.0);
}
