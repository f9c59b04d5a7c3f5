using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace GuineaPigsAndTreats.Pigs
{
    /// <summary>
    /// Everything the player made in the studio. They're saved as JSON in the BepInEx config folder, which is
    /// what BepInEx itself documents as the place for a mod's settings.
    /// </summary>
    internal static class CustomPigs
    {
        public const string KeyPrefix = "custom_";
        public const int MaxNameLength = 20;

        private static string FilePath =>
            Path.Combine(Paths.ConfigPath, "GalteTo.GuineaPigsAndTreats.pigs.json");

        private static List<CustomPig> s_pigs;
        private static readonly Dictionary<string, PigDefinition> s_definitions =
            new Dictionary<string, PigDefinition>();

        public static IReadOnlyList<CustomPig> All => s_pigs ?? (s_pigs = Load());

        public static bool IsCustom(PigDefinition def) => def.Key.StartsWith(KeyPrefix, StringComparison.Ordinal);

        public static CustomPig Find(string key) => All.FirstOrDefault(p => p.Key == key);

        /// <summary>
        /// The pig this entry becomes in the hutch, game and inventory. Built once per key and then reused until
        /// the entry is saved again or deleted.
        /// </summary>
        public static PigDefinition Definition(CustomPig pig)
        {
            if (!s_definitions.TryGetValue(pig.Key, out PigDefinition def))
                s_definitions[pig.Key] = def = Build(pig.Key, pig.Name, pig.Gender, pig.Personality, pig.Look);
            return def;
        }

        public static IEnumerable<PigDefinition> Definitions => All.Select(Definition);

        public static void Save(CustomPig pig)
        {
            // Load first, so the file is rewritten with every saved pig and not just this one.
            List<CustomPig> pigs = s_pigs ?? (s_pigs = Load());
            pig.Name = CleanName(pig.Name);
            pig.Look.Normalize();

            // Entries match by Id, so saving an existing pig replaces it in place and keeps its
            // position.
            int index = pigs.FindIndex(p => p.Id == pig.Id);
            if (index >= 0) pigs[index] = pig; else pigs.Add(pig);

            // Drop the cached definition so the next Definition call rebuilds it from the edited
            // entry.
            s_definitions.Remove(pig.Key);
            Write(pigs);
        }

        public static void Delete(CustomPig pig)
        {
            List<CustomPig> pigs = s_pigs ?? (s_pigs = Load());
            pigs.RemoveAll(p => p.Id == pig.Id);
            s_definitions.Remove(pig.Key);
            Write(pigs);
        }

        /// <summary>
        /// A name never carries markup or control characters, and is cut to at most MaxNameLength characters.
        /// </summary>
        public static string CleanName(string name)
        {
            // Angle brackets are removed so a name cannot form rich-text tags. Trimming happens
            // before the cut.
            string n = new string((name ?? "").Where(c => !char.IsControl(c) && c != '<' && c != '>').ToArray()).Trim();
            // Trimmed again after cutting, so a 25-character name becomes its first 20 characters
            // without a trailing space.
            return n.Length <= MaxNameLength ? n : n.Substring(0, MaxNameLength).Trim();
        }

        private static List<CustomPig> Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file holding only JSON null deserializes to null and is treated as an
                    // empty list.
                    List<CustomPig> pigs = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CustomPig>>(File.ReadAllText(FilePath))
                                          ?? new List<CustomPig>();
                    foreach (CustomPig p in pigs)
                    {
                        // Entries saved without a look get a default one before use.
                        p.Look ??= new PigLook();
                        p.Look.Normalize();
                        p.Name = CleanName(p.Name);
                    }
                    Plugin.Log.LogInfo($"Loaded {pigs.Count} player-made guinea pig(s)");
                    return pigs;
                }
            }
            catch (Exception e)
            {
                // On any read error the error is logged, the file is kept beside it as .bad so the
                // next save cannot write over the pigs in it, and play continues with an empty list.
                Plugin.Log.LogError($"Could not read {FilePath}: {e.Message}");
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch (Exception) { }
            }
            return new List<CustomPig>();
        }

        private static void Write(List<CustomPig> pigs)
        {
            try
            {
                File.WriteAllText(FilePath, Newtonsoft.Json.JsonConvert.SerializeObject(pigs, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception e)
            {
                // On a failed write the in-memory list still keeps the change.
                Plugin.Log.LogError($"Could not save {FilePath}: {e.Message}");
            }
        }

        // ---------------------------------------------------------------- the network copy

        public static object[] NetworkData(PigDefinition def, float size, bool leftSide)
        {
            // FromNetwork reads these by position, so keep the order and the count (8) in step
            // with it. Small values go as bytes; gender is a char cast to byte, so 'm' travels as
            // 109.
            return new object[]
            {
                (byte)0,
                size,
                (byte)(leftSide ? 1 : 0),
                def.Key,
                def.DisplayName,
                (byte)def.Gender,
                (byte)def.Personality,
                def.Look.ToBytes(),
            };
        }

        /// <summary>
        /// Rebuilds the pig another player's mod sent. Returns null when the data is missing or of an unknown version.
        /// </summary>
        public static PigDefinition FromNetwork(object[] data, out bool leftSide)
        {
            leftSide = false;
            if (data == null || data.Length < 8) return null;
            // Version byte first: it must match the 0 that NetworkData writes. Any other value is
            // refused, so a changed layout needs a new version number.
            if (!(data[0] is byte v) || v != 0) return null;
            leftSide = data[2] is byte b && b == 1;

            string key = data[3] as string ?? "custom_unknown";
            string name = CleanName(data[4] as string ?? "");
            // Anything other than 'm', including a missing entry, becomes female.
            char gender = data[5] is byte g && g == 'm' ? 'm' : 'f';
            // A personality value outside the enum falls back to Normal.
            PigPersonality personality = data[6] is byte p && System.Enum.IsDefined(typeof(PigPersonality), p) ? (PigPersonality)p : PigPersonality.Normal;
            PigLook look = data[7] is byte[] bytes ? PigLook.FromBytes(bytes) : new PigLook();

            // A received pig is built fresh each time; it is neither cached in s_definitions nor
            // saved.
            return Build(key, name, gender, personality, look);
        }

        // ---------------------------------------------------------------- the builder

        /// <summary>
        /// Assembles a PigDefinition from the studio's choices. The paint is what the viewer looks at; every
        /// stat underneath it works out of the personality the player picked.
        /// </summary>
        public static PigDefinition Build(string key, string name, char gender, PigPersonality personality, PigLook look)
        {
            float[] c1 = PigLook.Rgb(look.Color1);
            float[] c2 = PigLook.Rgb(look.Color2);
            var fur = new Color(c1[0], c1[1], c1[2]);
            var patch = new Color(c2[0], c2[1], c2[2]);

            // An empty name is shown as "?".
            if (string.IsNullOrEmpty(name)) name = "?";

            // Only Calm and Explorer have their own stats; every other value, Normal included,
            // takes the default block. Explorer sets no HopOutDelay or Affection and keeps
            // whatever PigDefinition starts with.
            switch (personality)
            {
                case PigPersonality.Calm:
                    return new PigDefinition
                    {
                        Key = key, CustomName = name, Gender = gender, Personality = personality, Look = look,
                        Fur = fur, Patch = patch,
                        PersonalSpace = 1.0f, FollowStartDistance = 3.5f, FollowStopDistance = 1.8f,
                        Curiosity = 0.25f, WanderRadius = 2.5f, IdleSeconds = new Vector2(3f, 7f),
                        SpeedMultiplier = 0.95f, HopOutDelay = 1.0f,
                        LieDownAfter = 7f, NapSeconds = new Vector2(20f, 50f), SleepAfter = 8f, SleepChance = 0.65f,
                        PettingGain = 1.2f, PettingSensitivity = 0.7f,
                        Dominance = 0.65f, Affection = 0.07f, Inquisitiveness = 0.1f, Sociability = 0.1f,
                    };
                case PigPersonality.Explorer:
                    return new PigDefinition
                    {
                        Key = key, CustomName = name, Gender = gender, Personality = personality, Look = look,
                        Fur = fur, Patch = patch,
                        PersonalSpace = 1.3f, FollowStartDistance = 5.5f, FollowStopDistance = 2.5f,
                        Curiosity = 0.7f, WanderRadius = 4.5f, IdleSeconds = new Vector2(1.5f, 4f),
                        SpeedMultiplier = 1.1f,
                        LieDownAfter = 13f, NapSeconds = new Vector2(10f, 25f), SleepAfter = 12f, SleepChance = 0.3f,
                        PettingGain = 0.8f, PettingSensitivity = 1.4f, PettingPatience = 40f,
                        MayNip = true, LearnsTrust = true,
                        Dominance = 0.3f, Inquisitiveness = 0.35f, Sociability = 0.3f,
                    };
                default:
                    return new PigDefinition
                    {
                        Key = key, CustomName = name, Gender = gender, Personality = personality, Look = look,
                        Fur = fur, Patch = patch,
                        PersonalSpace = 1.15f, FollowStartDistance = 4.5f, FollowStopDistance = 2.1f,
                        Curiosity = 0.45f, WanderRadius = 3.5f, IdleSeconds = new Vector2(2f, 5f),
                        SpeedMultiplier = 1f, HopOutDelay = 0.5f,
                        LieDownAfter = 10f, NapSeconds = new Vector2(15f, 35f), SleepAfter = 10f, SleepChance = 0.5f,
                        PettingGain = 1f, PettingSensitivity = 1f,
                        Dominance = 0.5f, Affection = 0.04f, Inquisitiveness = 0.2f, Sociability = 0.2f,
                    };
            }
        }

        // ---------------------------------------------------------------- random pigs

        /// <summary>
        /// A name from the translated list for the pig's sex, preferring one that no saved pig has yet and that
        /// differs from <paramref name="avoid"/>.
        /// </summary>
        public static string RandomName(char gender, string avoid = null)
        {
            var names = Lang.Get(gender == 'm' ? "names.m" : "names.f").Split(',')
                           .Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
            // No translated names gives "", which Build later shows as "?".
            if (names.Count == 0) return "";

            // Taken names match ignoring case, but the avoid check is case-sensitive.
            var taken = new HashSet<string>(All.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            var fresh = names.Where(n => !taken.Contains(n) && n != avoid).ToList();

            // Every name taken already (many pigs): repeat one rather than blocking the button.
            var pool = fresh.Count > 0 ? fresh : names;
            // The integer Range excludes its upper bound, so every index from 0 to Count-1 can be
            // picked.
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        public static CustomPig CreateRandom()
        {
            var pig = new CustomPig
            {
                Gender = UnityEngine.Random.value < 0.5f ? 'f' : 'm',
                Personality = (PigPersonality)UnityEngine.Random.Range(0, 3),
            };
            PigLook look = pig.Look;
            var bodies = new[] { CoatBody.Smooth, CoatBody.Rosette, CoatBody.Long, CoatBody.Crested, CoatBody.Teddy, CoatBody.Texel };
            look.Body = bodies[UnityEngine.Random.Range(0, bodies.Length)];
            // Patches is listed twice, so it comes up twice as often.
            var patterns = new[] { CoatPattern.Self, CoatPattern.Dutch, CoatPattern.Patches, CoatPattern.Patches, CoatPattern.Agouti, CoatPattern.Tortoise };
            look.Pattern = patterns[UnityEngine.Random.Range(0, patterns.Length)];
            // Two different colours, with white as the third.
            var colours = new[] { CoatColor.Cream, CoatColor.Buff, CoatColor.Golden, CoatColor.Red, CoatColor.Chocolate, CoatColor.Slate, CoatColor.Black };
            look.Color1 = colours[UnityEngine.Random.Range(0, colours.Length)];
            // This ends because the seven colours are all different.
            do { look.Color2 = colours[UnityEngine.Random.Range(0, colours.Length)]; } while (look.Color2 == look.Color1);
            look.Color3 = CoatColor.White;
            // Seed falls between 1 and 99999 and is never 0.
            look.Seed = UnityEngine.Random.Range(1, 100000);

            pig.Name = RandomName(pig.Gender);
            return pig;
        }
    }
}
