using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GuineaPigsAndTreats.Pigs;

internal static class PigAssets
{
    private static readonly Dictionary<string, Texture2D?> s_portraits = new Dictionary<string, Texture2D>();

    /// <summary>The pig's folder inside the mod's build output. Key "frida" -> "Frida/".</summary>
    public static string Folder(PigDefinition def)
    {
        // The folder sits next to the mod's own DLL; an empty location gives a path relative to
        // the working directory.
        var modDll    = Path.GetDirectoryName(typeof(PigAssets).Assembly.Location) ?? "";
        // Only the first letter is raised, so "frida" becomes "Frida"; an empty key stays empty
        // and yields the Pigs folder itself.
        var niceName  = def.Key.Length > 0 ? char.ToUpperInvariant(def.Key[0]) + def.Key[1..] : def.Key;
        return Path.Combine(modDll, "Pigs", niceName);
    }

    /// <summary>A prop folder in the mod's build output.</summary>
    public static string PropFolder(string name) =>
        Path.Combine(Path.GetDirectoryName(typeof(PigAssets).Assembly.Location) ?? "", "Props", name);

    /// <summary>A treat folder in the mod's build output.</summary>
    public static string TreatFolder(string name) =>
        Path.Combine(Path.GetDirectoryName(typeof(PigAssets).Assembly.Location) ?? "", "Treats", name);

    /// <summary>Load any PNG from disk as a Texture2D.</summary>
    public static Texture2D? LoadTexture(string path, string name)
    {
        if (!File.Exists(path)) return null;
        // The 2x2 size is a placeholder: LoadImage resizes the texture to the PNG's real size. The
        // last argument asks for mipmaps.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
        // LoadImage returns false for bytes it cannot decode; the half-made texture is then
        // dropped rather than returned.
        if (!tex.LoadImage(File.ReadAllBytes(path)))
        {
            Plugin.Log.LogWarning($"Could not read {path}");
            return null;
        }
        return tex;
    }

    /// <summary>The pig's face for the summon menu - Frida/portrait.png if the artist dropped
    /// one in.</summary>
    public static Texture2D? Portrait(PigDefinition def)
    {
        // A missing or unreadable portrait is cached as null too, so the disk is checked once per
        // key and never again this session.
        if (s_portraits.TryGetValue(def.Key, out var cached)) return cached;
        Texture2D? tex = null;
        var path = Path.Combine(Folder(def), "portrait.png");
        if (File.Exists(path))
        {
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Portrait_" + def.Key };
            if (!tex.LoadImage(File.ReadAllBytes(path)))
            {
                Plugin.Log.LogWarning($"Could not read {path}");
                tex = null;
            }
        }
        else Plugin.Verbose($"No portrait at {path}");
        // Stores null on failure so the menu does not retry the file every frame.
        s_portraits[def.Key] = tex;
        return tex;
    }
}

/// <summary>Everything that decides how one pig acts. Read it top to bottom once and you know
/// every pig in the game - new ideas are fields here and lines in these two tables, nothing more.</summary>
internal sealed class PigDefinition
{
    // Identity
    public string Key { get; init; } = "";
    /// <summary>
    /// Sent over the network as the first spawn argument and used by Get and the trust and wanted
    /// tables, so each pig needs a distinct Id.
    /// </summary>
    public byte Id { get; init; }
    public string DisplayName => Lang.PigName(this);
    /// <summary>
    /// Single character; the defaults are 'f' for female.
    /// </summary>
    public char  Gender { get; init; } = 'f';
    public float Scale { get; init; } = 1f;
    public float PersonalSpace { get; init; } = 1.1f;
    /// <summary>
    /// Start must stay above stop, or the pig would start and stop following at the same distance.
    /// </summary>
    public float FollowStartDistance { get; init; } = 4f;
    public float FollowStopDistance { get; init; } = 2f;
    /// <summary>The more dominant pig leads a scene between two pigs and is more likely to win
	/// an argument.</summary>
    public float Dominance { get; init; } = 0.5f;

    /// <summary>
    /// The four traits are read as 0-1 weights; Sociability is multiplied into the snuggle chance,
    /// so 0 means a pig never snuggles.
    /// </summary>
    public float Curiosity { get; init; } = 0.5f;        // noticing things, going to them
    public float Inquisitiveness { get; init; } = 0f;    // investigating what you're carrying and following
    public float Affection { get; init; } = 0f;          // wanting you there - relaxing with you, coming back
    public float Sociability { get; init; } = 0f;        // caring about your pig too - liking, cuddling

    // Roaming.
    public float WanderRadius { get; init; } = 3f;
    /// <summary>How long to wander before stopping to look around.</summary>
    public Vector2 IdleSeconds { get; init; } = new Vector2(2f, 5f);
    /// <summary>
    /// Scales walking speed; Frida at 0.9 walks a tenth slower than base.
    /// </summary>
    public float SpeedMultiplier { get; init; } = 1f;

    /// <summary>
    /// Defaults to 0, meaning no wait before leaving the backpack.
    /// </summary>
    public float HopOutDelay { get; init; }

    // Falling asleep.
    public float LieDownAfter { get; init; } = 10f;
    /// <summary>
    /// Vectors used as x = minimum, y = maximum seconds.
    /// </summary>
    public Vector2 NapSeconds { get; init; } = new Vector2(15f, 30f);
    public float SleepAfter { get; init; } = 10f;
    /// <summary>
    /// A 0-1 chance, e.g. 0.7 for Frida.
    /// </summary>
    public float SleepChance { get; init; } = 0.5f;

    // Petting.
    public float PettingGain { get; init; } = 1f;
    public float PettingSensitivity { get; init; } = 1f;
    /// <summary>
    /// Defaults to 0; Gerda has 30.
    /// </summary>
    public float PettingPatience { get; init; }

    // Gerda nips, Frida doesn't.
    public bool MayNip { get; init; }
    /// <summary>
    /// Defaults to false, so only pigs that opt in change their trust.
    /// </summary>
    public bool LearnsTrust { get; init; }

    // Looks, 0-1.
    public Color Fur { get; init; } = Color.white;
    /// <summary>
    /// Colours are linear 0-1 floats, not 0-255.
    /// </summary>
    public Color Patch { get; init; } = Color.black;
    public Color Ears { get; init; } = new Color(0.93f, 0.7f, 0.68f);
}

/// <summary>
/// Every pig lives in these static fields; All must list each one, since lookup and spawning only
/// walk All.
/// </summary>
internal static class PigDefinitions
{
    // ---- Frida - the Peruvian one. Confident, a bit shy, asleep half the time, happy to nap in
    // the backpack. Doesn't trust anything and barely learns. Slightly larger than a Tri Color pig.
	public static readonly PigDefinition Frida = new PigDefinition
    {
        Id = 1, Key = "frida", Scale = 1.06f,
        PersonalSpace = 1.0f, FollowStartDistance = 3.5f, FollowStopDistance = 1.8f,
        Curiosity = 0.20f, WanderRadius = 2.5f, IdleSeconds = new Vector2(3f, 8f), SpeedMultiplier = 0.9f,
        HopOutDelay = 1.5f, LieDownAfter = 6f, NapSeconds = new Vector2(25f, 60f), SleepAfter = 8f, SleepChance = 0.7f,
        PettingGain = 1.3f, PettingSensitivity = 0.6f, PettingPatience = 0f,
        MayNip = false,
        Dominance = 0.8f, Affection = 0.08f, Inquisitiveness = 0.1f,
        Fur   = new Color(0.97f, 0.95f, 0.90f),
        Patch = new Color(0.82f, 0.45f, 0.16f),
        Ears  = new Color(0.60f, 0.33f, 0.16f),
    };

	// ---- Gerda - the English one. Timid, clever at it, good at carrying, playful, good with
	// other pigs, and bites when her trust is dead last. Smaller than Frida.
    public static readonly PigDefinition Gerda = new PigDefinition
    {
        Id = 2, Key = "gerda", Scale = 1.0f,
        PersonalSpace = 1.4f, FollowStartDistance = 6f, FollowStopDistance = 2.6f,
        Curiosity = 0.75f, WanderRadius = 5f, IdleSeconds = new Vector2(1.5f, 4f), SpeedMultiplier = 1.1f,
        Dominance = 0.2f, Affection = 0f, Inquisitiveness = 0.4f, Sociability = 0.35f,
        LieDownAfter = 14f, NapSeconds = new Vector2(10f, 25f), SleepAfter = 12f, SleepChance = 0.3f,
        PettingGain = 0.7f, PettingSensitivity = 1.6f, PettingPatience = 30f,
        MayNip = true, LearnsTrust = true,
        Fur   = new Color(0.97f, 0.97f, 0.95f),
        Patch = new Color(0.08f, 0.07f, 0.07f),
        Ears  = new Color(0.93f, 0.7f, 0.68f),
    };

    /// <summary>
    /// Linear search over a two-entry array; null for an unknown Id, so callers must handle that
    /// for bytes received over the network.
    /// </summary>
    public static PigDefinition? Get(byte id)
    {
        foreach (var d in All) if (d.Id == id) return d;
        return null;
    }

    /// <summary>
    /// Declared after Frida and Gerda on purpose: static initialisers run in text order, so moving
    /// this above them would fill it with nulls. The order also decides spawn seats.
    /// </summary>
    public static readonly PigDefinition[] All = { Frida, Gerda };
}
