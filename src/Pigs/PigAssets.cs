using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using GuineaPigsAndTreats.Visuals;
namespace GuineaPigsAndTreats.Pigs;
internal static class PigAssets
{
    // ----- Paths -----

    /// <summary>The folder holding this species' model: "&lt;plugin&gt;/Pigs/Frida".</summary>
    public static string Folder(PigDefinition def)
    {
        // If the assembly has no directory, this and the other paths fall back to relative ones.
        string dir = Path.GetDirectoryName(typeof(PigAssets).Assembly.Location) ?? "";
        // "frida" becomes "Frida" to match the folder on disk. An empty key stays empty, so the
        // path is the Pigs folder itself.
        string capitalised = def.Key.Length > 0 ? char.ToUpperInvariant(def.Key[0]) + def.Key.Substring(1) : def.Key;
        return Path.Combine(dir, "Pigs", capitalised);
    }

    /// <summary>
    /// Which model folder to use for this pig, with a label for logging. Custom pigs with the Rosette or Long body use
    /// the stock pigs' folders, any other body its own folder under the bodies folder.
    /// </summary>
    public static (string label, string folder) Model(PigDefinition def)
    {
        if (def.Look == null)
            return (def.Key, Folder(def));
        switch (def.Look.Body)
        {
            // Rosette and Long bodies reuse the stock pigs' models, so only the other bodies need
            // a folder of their own.
            case CoatBody.Rosette: return (PigDefinitions.Gerda.Key, Folder(PigDefinitions.Gerda));
            case CoatBody.Long:    return (PigDefinitions.Frida.Key, Folder(PigDefinitions.Frida));
            default:               return ("body_" + def.Look.Body, Path.Combine(CoatTextures.BodiesFolder, def.Look.Body.ToString()));
        }
    }

    /// <summary>"&lt;plugin&gt;/Props/X".</summary>
    public static string PropFolder(string name)
        => Path.Combine(Path.GetDirectoryName(typeof(PigAssets).Assembly.Location) ?? "", "Props", name);

    /// <summary>"&lt;plugin&gt;/Treats/X".</summary>
    public static string TreatFolder(string name)
        => Path.Combine(Path.GetDirectoryName(typeof(PigAssets).Assembly.Location) ?? "", "Treats", name);

    /// <summary>Loads a PNG in to a texture, or null if it isn't there.</summary>
    public static Texture2D? LoadTexture(string path, string name)
    {
        if (!File.Exists(path)) return null;
        // The 2×2 size is only a start, because LoadImage resizes the texture to the PNG.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true) { name = name };
        if (!tex.LoadImage(File.ReadAllBytes(path)))
        {
            Plugin.Log.LogWarning($"Could not read {path}");
            return null;
        }
        return tex;
    }

    /// <summary>The pig's portrait from its model folder, or null if it has none. Cached.</summary>
    public static Texture2D? Portrait(PigDefinition def)
    {
        if (s_portraits.TryGetValue(def.Key, out var cached)) return cached;
        Texture2D? tex = null;
        string path = Path.Combine(Folder(def), "portrait.png");
        if (File.Exists(path))
        {
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true) { name = "Portrait_" + def.Key };
            if (!tex.LoadImage(File.ReadAllBytes(path)))
            {
                Plugin.Log.LogWarning($"Could not read {path}");
                tex = null;
            }
        }
        else
            Plugin.Verbose($"No portrait at {path}");
        // A missing or unreadable portrait is cached as null too, so the disk is checked only once
        // per key. Definitions sharing a key share one entry.
        s_portraits[def.Key] = tex;
        return tex;
    }

    static readonly Dictionary<string, Texture2D?> s_portraits = new();
}
