/*
 * Turns translation keys into display text and sets the plug-in up at load. Lang builds its tables
 * lazily, one per language code. It reads the embedded Lang.<code>.json resources first, then lets
 * JSON files in the Lang folder beside the DLL override them key by key. A lookup tries the
 * configured language, then the game's language, then English, and finally shows the key itself.
 * Plugin.Awake binds every config entry first, because Lang and Verbose read them. It then
 * registers the network prefab and the treats, and attaches the components to one hidden host
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GuineaPigsAndTreats.Food;
using GuineaPigsAndTreats.Net;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.Treats;
using GuineaPigsAndTreats.UI;
using Newtonsoft.Json;
using PEAKLib.Core;
using UnityEngine;

// ReSharper disable CheckNamespaceInFIleScopedNamespace

namespace GuineaPigsAndTreats
{
    // --- translations ------------------------------------------------------
    // Every user-facing string goes through here. The mod follows the game's
    // language by default (Localization API) and can also be switched from the
    // pig menu; translations are JSON files next to the DLL in Lang\ plus the
    // defaults embedded in the assembly for any key they don't cover.
    // Loaded lazily on first use.
    internal static class Lang
    {
        // "auto" or one of Available; plugin config value.
        public const string Auto = "auto";

        /// <summary>
        /// Last resort for every lookup and the first entry of Available; CodeFor also maps any
        /// unlisted game language to it.
        /// </summary>
        private const string Fallback = "en";

        /// <summary>
        /// Filled on the first Tables access and kept until restart. Language codes are compared
        /// case-insensitively, but translation keys inside a table are compared exactly.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> s_tables;

        // Every language that has a .json table (embedded + external files).
        public static IReadOnlyList<string> Available
        {
            get
            {
                // The sort puts the fallback first and the rest in ordinal order, so {ru, en, de}
                // becomes {en, de, ru}. Each call builds a fresh list.
                var codes = Tables.Keys.ToList();
                codes.Sort((a, b) => a == Fallback ? -1 : b == Fallback ? 1
                                                                        : string.CompareOrdinal(a, b));
                return codes;
            }
        }

        // Effective language: config override, else the game's.
        public static string Current
        {
            get
            {
                // An override only counts when a table with that code exists, so an unknown code
                // such as xx behaves like auto.
                string wanted = Plugin.Language.Value.Trim().ToLowerInvariant();
                if (wanted != Auto && Tables.ContainsKey(wanted))
                {
                    return wanted;
                }
                // A game language with no table, for example Korean without a ko file, ends in
                // English.
                string fromGame = FromGame();
                return Tables.ContainsKey(fromGame) ? fromGame : Fallback;
            }
        }

        public static bool IsAuto => Plugin.Language.Value.Trim().ToLowerInvariant() == Auto;

        // Native name of a language, as the file names it ("_language" key).
        public static string NativeName(string code)
        {
            // Falls back to the code itself when the language has no table or its table lacks a
            // _language entry.
            return Tables.TryGetValue(code, out Dictionary<string, string> table) && table.TryGetValue("_language", out string native)
                       ? native
                       : code;
        }

        // --- lookup ------------------------------------------------------

        public static string Get(string key, params (string Name, object Value)[] args)
        {
            return Format(Lookup(key, null), args);
        }

        // Gendered ({key}#{gender} for any gender but 'f') and "{pig}"/"{item}" substituted.
        public static string ForPig(PigDefinition pig, string key, params (string Name, object Value)[] args)
        {
            // {pig} is replaced before the caller's args. A placeholder such as {item} inside a
            // pig's custom name is therefore filled by a later arg, while an arg value containing
            // {pig} stays as it is.
            string text = Lookup(key, pig.Gender).Replace("{pig}", PigName(pig));
            return Format(text, args);
        }

        /// <summary>
        /// A player-given name wins; otherwise pig.&lt;Key&gt;.name is looked up without gender.
        /// </summary>
        public static string PigName(PigDefinition pig) => pig.CustomName ?? Get("pig." + pig.Key + ".name");

        // Whether the key has a text in the current or the fallback language.
        public static bool Has(string key) => TryLookup(Current, key, out _) || TryLookup(Fallback, key, out _);

        public static string FoodRefusal(PigDefinition pig, string item, FoodVerdict verdict)
        {
            // Any verdict not listed here maps to the not_food key. The chosen key is then looked
            // up gendered, with {item} set to the given item text.
            string verdictKey = verdict switch
                                {
                                    FoodVerdict.Mushroom   => "food.refuse.mushroom",
                                    FoodVerdict.Packaged   => "food.refuse.packaged",
                                    FoodVerdict.Sweet      => "food.refuse.sweet",
                                    FoodVerdict.Animal     => "food.refuse.animal",
                                    FoodVerdict.Spicy      => "food.refuse.spicy",
                                    FoodVerdict.Thorny     => "food.refuse.thorny",
                                    FoodVerdict.Poisonous  => "food.refuse.poisonous",
                                    FoodVerdict.Sleepy     => "food.refuse.sleepy",
                                    FoodVerdict.Suspicious => "food.refuse.suspicious",
                                    FoodVerdict.Cooked     => "food.refuse.cooked",
                                    _                      => "food.refuse.not_food",
                                };

            return ForPig(pig, verdictKey, ("item", item));
        }

        private static string Lookup(string key, char? gender) => InLanguage(Current, key, gender);

        // The same lookup for a named language.
        public static string InLanguage(string language, string key, char? gender)
        {
            // 'f' and a null gender use the plain key. Any other gender first tries key#gender,
            // for example food.refuse.sweet#m, in the requested language and then in English. A
            // gendered English text is thus preferred over the plain text of the requested
            // language, so a translation that varies by gender needs its own # entries.
            if (gender.HasValue && gender.Value != 'f')
            {
                string genderKey = $"{key}#{gender.Value}";
                if (TryLookup(language, genderKey, out string genderText) ||
                    TryLookup(Fallback, genderKey, out genderText))
                {
                    return genderText;
                }
            }

            return TryLookup(language, key, out string text)
                || TryLookup(Fallback, key, out text)
                       ? text
                       : key; // unknown keys show themselves - visible, but never a crash
        }

        private static bool TryLookup(string language, string key, out string text)
        {
            // TryGetValue overwrites text, so the out value only matters when this returns true.
            // An empty entry counts as missing, letting a blank translation fall through to
            // English.
            text = "";
            return Tables.TryGetValue(language, out Dictionary<string, string> table) &&
                   table.TryGetValue(key, out text) &&
                   !string.IsNullOrEmpty(text);
        }

        private static string Format(string text, (string Name, object Value)[] args)
        {
            foreach ((string name, object value) in args)
            {
                // Plain string replacement in argument order. A null value becomes empty, and
                // placeholders with no matching arg stay in the text.
                text = text.Replace("{" + name + "}", value?.ToString() ?? "");
            }

            return text;
        }

        // The game's own Localization wording (from LocalizedText's enum).
        public static string ForGameLanguage(LocalizedText.Language language, string key)
        {
            // Uses the given game language instead of Current, so the Language override is
            // ignored, and no gender is applied.
            return TryLookup(CodeFor(language), key, out string text) || TryLookup(Fallback, key, out text)
                       ? text
                       : key;
        }

        private static string FromGame() => CodeFor(LocalizedText.CURRENT_LANGUAGE);

        private static string CodeFor(LocalizedText.Language language)
        {
            return language switch
                   {
                       LocalizedText.Language.English    => "en",
                       LocalizedText.Language.French     => "fr",
                       LocalizedText.Language.Italian    => "it",
                       LocalizedText.Language.German     => "de",
                       LocalizedText.Language.Spanish    => "es",
                       LocalizedText.Language.LatinAm    => "es-419",
                       LocalizedText.Language.Portuguese => "pt-br",
                       LocalizedText.Language.Russian    => "ru",
                       LocalizedText.Language.Ukrainian  => "uk",
                       LocalizedText.Language.SimplChin  => "zh-hans",
                       LocalizedText.Language.TradChin   => "zh-hant",
                       LocalizedText.Language.Japanese   => "ja",
                       LocalizedText.Language.Korean     => "ko",
                       LocalizedText.Language.Polish     => "pl",
                       LocalizedText.Language.Turkish    => "tr",
                       _                                 => Fallback,
                   };
        }

        /// <summary>
        /// The first access loads and logs every table, so it must come after Awake has set
        /// Plugin.Log. Later accesses reuse the cache, so edited files only take effect after a
        /// restart.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Tables => s_tables ?? (s_tables = LoadTables());

        private static Dictionary<string, Dictionary<string, string>> LoadTables()
        {
            var tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Assembly assembly = Assembly.GetExecutingAssembly();

            // Embedded defaults: Lang.<code>.json
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (!resource.StartsWith("Lang.", StringComparison.Ordinal) || !resource.EndsWith(".json", StringComparison.Ordinal))
                {
                    continue;
                }

                // Strips the 5-character "Lang." prefix and the 5-character ".json" suffix:
                // Lang.pt-br.json has 15 characters and gives Substring(5, 5) = pt-br.
                string code = resource.Substring(5, resource.Length - 5 - 5).ToLowerInvariant();
                using (Stream stream = assembly.GetManifestResourceStream(resource))
                using (var reader = new StreamReader(stream))
                {
                    Merge(tables, code, reader.ReadToEnd(), resource);
                }
            }

            // Shipped files win: BepInEx\plugins\...\Lang\<code>.json
            string folder = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? "", "Lang");
            // Files merge after the embedded resources, so a file overrides only the keys it
            // contains. A new file name adds a new language whose code is the lower-cased file
            // name.
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.json"))
                {
                    Merge(tables, Path.GetFileNameWithoutExtension(file).ToLowerInvariant(), File.ReadAllText(file), file);
                }
            }

            Plugin.Log.LogInfo("Languages: " + string.Join(", ", tables.Keys));
            return tables;
        }

        private static void Merge(Dictionary<string, Dictionary<string, string>> tables,
                                  string code, string json, string source)
        {
            try
            {
                // A JSON null document yields an empty dictionary. The table is only created after
                // parsing succeeds, so a malformed file adds no language and leaves the earlier
                // entries untouched.
                var entries = JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
                if (!tables.TryGetValue(code, out Dictionary<string, string> table))
                {
                    tables[code] = table = new Dictionary<string, string>();
                }

                foreach (KeyValuePair<string, string> entry in entries)
                {
                    // A later source overwrites an earlier value for the same key.
                    table[entry.Key] = entry.Value;
                }
            }
            catch (Exception ex)
            {
                // The error is logged, and the remaining resources and files still load.
                Plugin.Log.LogError($"Could not read translation {source}: {ex.Message}");
            }
        }

        // Cycles the config value through auto and the languages we have.
        public static void CycleOverride()
        {
            // Auto leads the cycle: with en, de and ru available the order is auto, en, de, ru,
            // then back to auto.
            var order = new List<string> { Auto };
            order.AddRange(Available);
            string current = Plugin.Language.Value.Trim().ToLowerInvariant();
            // A value not in the list gives -1 and so moves to index 0, auto; the last entry also
            // wraps to auto.
            int index = order.IndexOf(current);
            // Current reads the config on every access, so texts switch language on their next
            // lookup.
            Plugin.Language.Value = order[(index + 1) % order.Count];
        }

        public static string MenuLanguageLabel()
        {
            string name = NativeName(Current);
            // In auto mode the native name is first wrapped in menu.language_auto, and that result
            // fills {lang} of menu.language; otherwise the name goes in directly.
            return Get("menu.language", ("lang", IsAuto ? Get("menu.language_auto", ("lang", name)) : name));
        }
    }
    
    // What BepInEx's build tooling generates for a plug-in.
    internal static class MyPluginInfo
    {
        public const string PLUGIN_GUID = Plugin.Id;
    }

    /// <summary>
    /// Both PEAKLib modules are hard dependencies, so BepInEx loads them first and does not load
    /// this plug-in if either is missing.
    /// </summary>
    [BepInDependency("com.github.PEAKModding.PEAKLib.Core", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.github.PEAKModding.PEAKLib.Items", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(Id, "Guinea Pigs and Their Treats", "0.9.2")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "GalteTo.GuineaPigsAndTreats";

        /// <summary>
        /// These literals repeat the name and version in the BepInPlugin attribute and have to be
        /// kept equal to them by hand.
        /// </summary>
        public static string Name => "Guinea Pigs and Their Treats";
        public static string Version => "0.9.2";

        /// <summary>
        /// Set first in Awake; Lang, PeakMaterials and Verbose log through it.
        /// </summary>
        internal static new ManualLogSource Log { get; private set; }
        internal static ModDefinition Mod { get; private set; }
        internal static ConfigEntry<string> SummonKey { get; private set; }
        internal static ConfigEntry<bool> VerboseLogging { get; private set; }
        internal static ConfigEntry<string> Language { get; private set; }
        
        internal static ConfigEntry<float> PigSize { get; private set; }
        internal static ConfigEntry<string> RearViewKey { get; private set; }
        internal static ConfigEntry<bool> TreatsGrow { get; private set; }
        internal static ConfigEntry<string> CommandKey { get; private set; }
        internal static ConfigEntry<string> MenuLayout { get; private set; }
        internal static ConfigEntry<bool> ShowMenuTip { get; private set; }

        private void Awake()
        {
            Log = base.Logger;
            // All config entries are bound before anything else in Awake, because Lang, Verbose
            // and PeakMaterials read their values.
            SummonKey = Config.Bind("Controls",
                                    "SummonKey",
                                    "G",
                                    "Keyboard key that opens the guinea pig menu (call a pig or send it home). " +
                                    "Uses Unity Input System key names, e.g. G, H, F6, Numpad5.");
            RearViewKey = Config.Bind("Controls", "LookBackKey", "J",
                                      "Hold to see your own back in a small window - with your guinea pigs " +
                                      "riding in the backpack. Empty = off.");
            CommandKey = Config.Bind("Controls", "CommandKey", "H",
                                     "Key that opens the command wheel for your guinea pigs. Empty = off.");
            Language = Config.Bind("General", "Language", "auto",
                                   "Language of the mod's texts: 'auto' follows the game's language; or a code such " +
                                   "as en, ru, de. Can also be switched in the guinea pig menu.");
            // The AcceptableValueRange limits the value to 0.8 through 2.
            PigSize = Config.Bind("General", "PigSize", 1.3f,
                                  new ConfigDescription(
                                      "How big your guinea pigs are (1 = real-life size, about 30 cm). Other players see " +
                                      "your pigs at your size.",
                                      new AcceptableValueRange<float>(0.8f, 2f)));
            TreatsGrow = Config.Bind("General", "TreatsGrowOnBushes", true,
                                     "Iceberg lettuce, cucumbers and zucchini sometimes grow on the berry bushes of " +
                                     "the Shore and the Tropics. Only the host's setting matters (the host spawns the " +
                                     "items). Restart the game after changing it.");
            MenuLayout = Config.Bind("General", "MenuLayout", "list",
                                     "Layout of the guinea pig menu: list or carousel. The menu's layout button switches it.");
            ShowMenuTip = Config.Bind("General", "ShowMenuTip", true,
                                      "Show the tip that names the menu key, until the menu is first opened.");
            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false,
                                         "Write extra diagnostic messages to the BepInEx log.");
            
            // Gets or creates the PEAKLib definition for this plug-in's metadata.
            Mod = ModDefinition.GetOrCreate(Info.Metadata);

            PigNetwork.RegisterPrefab();

            // Treat setup is isolated: if it throws, the error is logged and the components below
            // still start.
            try
            {
                TreatItems.Register();
            }
            catch (Exception ex)
            {
                Log.LogError($"Treats could not be set up: {ex}");
            }
            
            // One object carries the plug-in's components. DontDestroyOnLoad keeps it across scene
            // loads, and HideAndDontSave hides it from the hierarchy and keeps it out of saved
            // scenes.
            var host = new GameObject("GuineaPigsAndTreats");
            DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<PigSummoner>();
            host.AddComponent<GuineaPigsAndTreats.Riding.CarrierBaskets>();
            host.AddComponent<RidingHud>();
            host.AddComponent<GuineaPigsAndTreats.Riding.RearView>();
            host.AddComponent<PigStudio>();
            
            Log.LogInfo($"Plugin {Name} {Version} is loaded!");
        }

        // Verbose diagnostics only (see Debug.VerboseLogging) - release logs stay quiet.
        internal static void Verbose(string message)
        {
            // The config is read on each call, so a changed VerboseLogging value applies to the
            // next message.
            if (VerboseLogging.Value)
            {
                Log.LogInfo(message);
            }
        }
    }
}
