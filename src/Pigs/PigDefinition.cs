using UnityEngine;
namespace GuineaPigsAndTreats.Pigs;
/// <summary>
/// Every property is init-only, so a definition can't change after it is built.
/// </summary>
internal sealed class PigDefinition
    {
    /// <summary>What the pig is called in code: save keys, Lang slots, choice namespaces. Unique.</summary>
    public string Key { get; init; } = "";
    /// <summary>
    /// PigDefinitions.Get returns the first definition with a matching id, so ids must differ. The
    /// stock pigs use 1 and 2.
    /// </summary>
    public byte Id { get; init; }

        public float Scale { get; init; } = 1f;

        /// <summary>How long after closing the backpack before the pig actually hops out.</summary>
        public float HopOutDelay { get; init; }

        // ----- Behaviour data -----
        public char Gender { get; init; } = 'f';
        public float PersonalSpace { get; init; } = 1.1f;
        public float FollowStartDistance { get; init; } = 4f;
        /// <summary>
        /// The defaults and both stock pigs keep this below FollowStartDistance: 2 vs 4, 1.8 vs 3.5
        /// and 2.6 vs 6.
        /// </summary>
        public float FollowStopDistance { get; init; } = 2f;
        public float Curiosity { get; init; } = 0.5f;
        public float WanderRadius { get; init; } = 3f;
        public Vector2 IdleSeconds { get; init; } = new(2f, 5f);
        public float SpeedMultiplier { get; init; } = 1f;
        public float LieDownAfter { get; init; } = 10f;
        public Vector2 NapSeconds { get; init; } = new(15f, 30f);
        public float SleepAfter { get; init; } = 10f;
        public float SleepChance { get; init; } = 0.5f;
        public float PettingGain { get; init; } = 1f;
        public float PettingSensitivity { get; init; } = 1f;
        /// <summary>How long their petting patience is.</summary>
        public float PettingPatience { get; init; }

        /// <summary>
        /// Whether they may bite when petted too long.
        /// </summary>
        public bool MayNip { get; init; }
        public bool LearnsTrust { get; init; }

        /// <summary>Who wins when two pigs argue over who's the boss: the higher one wins more often.</summary>
        public float Dominance { get; init; } = 0.5f;

        /// <summary>How likely they are to come over to another pig of their own accord. 0–1.</summary>
        public float Sociability { get; init; }

        // The swatches shown for this pig: the coat colour, the patch colour and the ear colour.
        public Color Fur { get; init; } = Color.white;
        public Color Patch { get; init; } = Color.black;
        public Color Ears { get; init; } = new Color(0.93f, 0.7f, 0.68f);

        // ----- Personality -----

        // 0 = likes to just watch people, 1 = adores attention
        public float Affection { get; init; }
        public float Inquisitiveness { get; init; }
        /// <summary>
        /// A pig is custom exactly when Look is set. The stock pigs leave it null.
        /// </summary>
        public bool IsCustom => Look != null;

        public string? CustomName { get; init; }

        /// <summary>The name this pig is shown with.</summary>
        public string DisplayName => Lang.PigName(this);

        /// <summary>Its coat, when it isn't one of the two that ship with the mod. Null for those two.</summary>
        public PigLook? Look { get; init; }

        /// <summary>How this pig plays.</summary>
        public PigPersonality Personality { get; init; }
    }
