using PEAKLib.Items;
using UnityEngine;

namespace GuineaPigsAndTreats.Treats;

/// <summary>
/// What each treat item is, where it turns up, and what it's worth to a pig that eats it.
/// </summary>
internal sealed class TreatDefinition
{
    /// <summary>The treat's lookup key.</summary>
    public string Key { get; init; } = "";
    /// <summary>The treat's folder under <c>Treats/</c>: also its item's own name, <c>GuineaPigs &lt;Folder&gt;</c>.</summary>
    public string Folder { get; init; } = "";
    /// <summary>The vanilla item it's cloned from.</summary>
    public string Source { get; init; } = "Apple Berry Red";
    /// <summary>
    /// How many times a pig can pick from it before nothing's left, or -1 for one that has no uses.
    /// </summary>
    public int Uses { get; init; } = -1;

    public TreatKind Kind { get; init; }
    /// <summary>Whether it also turns up in luggage.</summary>
    public bool InLuggage { get; init; }
    public SpawnPool Pools { get; init; }
    public Rarity Rarity { get; init; }
    public int SpawnWeight { get; init; }
    public string ItemName => "GuineaPigs " + Folder;

    /// <summary>Scales the item's model only: its weight and collider stay the source's.</summary>
    public float ModelScale { get; init; } = 1f;

    /// <summary>What each one is worth as food at each cooked level; past well done it turns to poison.</summary>
    public TreatStats Stats(int cooked)
    {
        // Below 4 there is no poison; at 4 it is 0.1, at 5 it is 0.2.
        float burnt = cooked >= 4 ? 0.1f * (cooked - 3) : 0f;
        // The last arm covers Zucchini and any other kind. Raw, it is the only one with
        // PoisonOverTime.
        return Kind switch
        {
            TreatKind.Iceberg => cooked switch
            {
                0 => new(0.1f, 0f, 0f, 0f, 0f),
                1 or 2 => new(0.15f, 0f, 0f, 0f, 0f),
                3 => new(0.06f, 0f, 0f, 0f, 0f),
                _ => new(0.03f, 0f, 0f, burnt, 0f),
            },
            // Some stamina, and raw it cools the pig down as well.
            TreatKind.Cucumber => cooked switch
            {
                0 => new(0.08f, 0.1f, CucumberCooling, 0f, 0f),
                1 or 2 => new(0.1f, 0.1f, 0f, 0f, 0f),
                3 => new(0.04f, 0f, 0f, 0f, 0f),
                _ => new(0.02f, 0f, 0f, burnt, 0f),
            },
            // Worth little as food on its own.
            TreatKind.PeaJar => cooked switch
            {
                0 => new(0.05f, 0f, 0f, 0f, 0f),
                1 or 2 => new(0.08f, 0f, 0f, 0f, 0f),
                3 => new(0.03f, 0f, 0f, 0f, 0f),
                _ => new(0.02f, 0f, 0f, burnt, 0f),
            },
            _ => cooked switch
            {
                0 => new(0.08f, 0.05f, 0f, 0f, 0.06f),
                1 or 2 => new(0.5f, 0.05f, 0f, 0f, 0f),
                3 => new(0.2f, 0f, 0f, 0f, 0f),
                _ => new(0.08f, 0f, 0f, burnt, 0f),
            },
        };
    }

    /// <summary>
    /// Applies only to a raw cucumber.
    /// </summary>
    private const float CucumberCooling = 0.3f;

    public static readonly TreatDefinition Iceberg = new()
    {
        Kind = TreatKind.Iceberg, Key = "iceberg", Folder = "Iceberg",
        Pools = SpawnPool.LowerTrunk | SpawnPool.UpperTrunk,
        Rarity = Rarity.Common, SpawnWeight = 70
    };

    public static readonly TreatDefinition Cucumber = new()
    {
        Kind = TreatKind.Cucumber, Key = "cucumber", Folder = "Cucumber",
        Pools = SpawnPool.LowerTrunk | SpawnPool.UpperTrunk,
        Rarity = Rarity.Common, SpawnWeight = 70
    };

    /// <summary>
    /// Rarer than the other two vegetables, with a weight of 40 against 70.
    /// </summary>
    public static readonly TreatDefinition Zucchini = new()
    {
        Kind = TreatKind.Zucchini, Key = "zucchini", Folder = "Zucchini",
        Pools = SpawnPool.LowerTrunk | SpawnPool.UpperTrunk,
        Rarity = Rarity.Uncommon, SpawnWeight = 40
    };

    /// <summary>The three vegetables.</summary>
    /// <remarks>Not The Kiln nor The Caldera.</remarks>
    public static readonly TreatDefinition[] All = { Iceberg, Cucumber, Zucchini };

    /// <summary>The pea jar is none of those: a container of flakes, worth finding on its own.</summary>
    public static readonly TreatDefinition PeaJar = new()
    {
        Kind = TreatKind.PeaJar, Key = "peajar", Folder = "PeaJar",
        Source = "ScoutCookies", Uses = 5,
        InLuggage = true,
        Pools = SpawnPool.Beach | SpawnPool.Shore | SpawnPool.Tropics,
        Rarity = Rarity.Rare
    };

    /// <summary>How fast raw zucchini poisons, and for how long.</summary>
    public const float RawZucchiniPoisonPerSecond = 0.01f;
    /// <summary>
    /// At 0.01 a second for 6 seconds, that is 0.06 in all, the same as the raw zucchini's
    /// PoisonOverTime.
    /// </summary>
    public const float RawZucchiniPoisonSeconds = 6f;
}
