using System;
using GuineaPigsAndTreats.Pigs;
using UnityEngine;

namespace GuineaPigsAndTreats
{
    /// <summary>What just happened to a pig, as other plug-ins hear it.</summary>
    public enum PigHappening
    {
        Summoned,
        Fed,
        FedFavourite,
        Refused,
        Petted,
        HadEnough,
        Nipped,
        Snuggle,
        Argument,
    }

    /// <summary>What a pig is busy with.</summary>
    public enum PigDoing
    {
        Idle,
        Walking,
        Resting,
        Sleeping,
        Riding,
        BeingPetted,
        Begging,
    }

    /// <summary>A pig as other plug-ins see it (GuineaPig.Info).</summary>
    public sealed class PigInfo
    {
        public string Name { get; set; }
        public string Key { get; set; }
        public bool Female { get; set; }
        public string Traits { get; set; }
        public bool PlayerMade { get; set; }
        public Character Owner { get; set; }
        public Vector3 Position { get; set; }
        public PigDoing Doing { get; set; }
        public Character? BeggingFrom { get; set; }
        public bool WantsTreat { get; set; }
        public float? SecondsSinceFed { get; set; }
        public float SecondsSinceSummoned { get; set; }
    }

    /// <summary>The plug-in's surface for other plug-ins: one event for everything that happens to a pig.</summary>
    public static class PigsApi
    {
        /// <summary>The happening, the pig, the character involved, the other pig, the food and the refusal reason.</summary>
        public static event Action<PigHappening, PigInfo, Character, PigInfo?, string?, string?>? Happened;

        internal static void Tell(PigHappening happening, GuineaPig pig, Character character, GuineaPig? other = null,
                                  string? food = null, string? reason = null)
        {
            Happened?.Invoke(happening, pig.Info(Lang.Current), character, other != null ? other.Info(Lang.Current) : null, food, reason);
        }
    }
}
