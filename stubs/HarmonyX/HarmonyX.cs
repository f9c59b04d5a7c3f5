// Stand-in for HarmonyX, the Harmony build that BepInEx ships (the host cannot be had here): it adds
// Harmony.CreateAndPatchAll, which the served Lib.Harmony lacks, and hands on to Lib.Harmony for the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? "harmony-auto-" + Guid.NewGuid());
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
