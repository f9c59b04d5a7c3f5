using UnityEngine;
namespace GuineaPigsAndTreats.Pigs;
/// <summary>
/// Static fields initialise in text order, so All must stay below Frida and Gerda. Placed above
/// them, it would hold two nulls.
/// </summary>
internal static class PigDefinitions
{
    /// <summary>The species with this id, or null.</summary>
    public static PigDefinition? Get(byte id)
    {
        // This is a linear scan of All, so the first match wins. Custom pigs are not in All, so
        // they are never returned here.
        foreach (var def in All)
            if (def.Id == id) return def;
        // An id that no stock pig has, such as 0, gives null.
        return null;
    }

    /// <summary>
    /// Shy and a bit skittish; stays close and naps a lot.
    /// </summary>
    public static readonly PigDefinition Frida = new PigDefinition
    {
        Key = "frida",
        Id = 1,
        Scale = 1.06f,
        // Behaviour: shyer than Gerda, she stays close rather than roaming off and is happy to take a long nap.
        PersonalSpace = 1.0f, FollowStartDistance = 3.5f, FollowStopDistance = 1.8f,
        Curiosity = 0.2f, WanderRadius = 2.5f, IdleSeconds = new Vector2(3f, 8f),
        SpeedMultiplier = 0.9f,
        HopOutDelay = 1.5f,
        LieDownAfter = 6f, NapSeconds = new Vector2(25f, 60f), SleepAfter = 8f, SleepChance = 0.7f,
        PettingGain = 1.3f, PettingSensitivity = 0.6f, PettingPatience = 0f, MayNip = false,
        // She usually wins an argument.
        Dominance = 0.8f,
        Affection = 0.08f,
        Inquisitiveness = 0.1f,
        // Never comes over to another pig of her own accord.
        Sociability = 0f,
        // Pale: an off-white coat, an orange patch and brown ears.
        Fur = new Color(0.97f, 0.95f, 0.90f),
        Patch = new Color(0.82f, 0.45f, 0.16f),
        Ears = new Color(0.60f, 0.33f, 0.16f),
    };

    /// <summary>
    /// Bold and curious, roams further, and can be grumpy about being petted.
    /// </summary>
    public static readonly PigDefinition Gerda = new PigDefinition
    {
        Key = "gerda",
        Id = 2,
        Scale = 1.00f,
        // Behaviour: she keeps more personal space, is more curious and roams further, and is touchier about petting.
        PersonalSpace = 1.4f, FollowStartDistance = 6f, FollowStopDistance = 2.6f,
        Curiosity = 0.75f, WanderRadius = 5f, IdleSeconds = new Vector2(1.5f, 4f),
        SpeedMultiplier = 1.1f,
        LieDownAfter = 14f, NapSeconds = new Vector2(10f, 25f), SleepAfter = 12f, SleepChance = 0.3f,
        PettingGain = 0.7f,
        PettingSensitivity = 1.6f,
        PettingPatience = 30f,
        MayNip = true,
        LearnsTrust = true,
        // She usually loses an argument.
        Dominance = 0.2f,
        Affection = 0f,
        Inquisitiveness = 0.4f,
        // Comes over to say hello now and then.
        Sociability = 0.35f,
        // An off-white coat, a near-black patch and pink ears.
        Fur = new Color(0.97f, 0.97f, 0.95f),
        Patch = new Color(0.08f, 0.07f, 0.07f),
        Ears = new Color(0.93f, 0.7f, 0.68f),
    };

    /// <summary>Both pigs that ship with the mod.</summary>
    public static readonly PigDefinition[] All = { Frida, Gerda };
}
