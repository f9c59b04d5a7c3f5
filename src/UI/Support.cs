using System;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace GuineaPigsAndTreats.UI
{
    /// <summary>Asks players for support once or twice, and otherwise leaves them alone.</summary>
    internal static class Support
    {
        public const string DonationAlerts = "https://donate.example/alerts/author";
        public const string DeStream = "https://donate.example/destream/author";

        public static string FeedbackForm => Lang.Current switch
        {
            "ru" => "https://forms.example/feedback-ru",
            "de" => "https://forms.example/feedback-de",
            _ => "https://forms.example/feedback-en",
        };

        /// <summary>After how many minutes of walking with a pig the offer is first made.</summary>
        private const float FirstAfterMinutes = 60f;

        /// <summary>How long after the first offer the second one comes, if wanted.</summary>
        private static readonly TimeSpan SecondAfter = TimeSpan.FromDays(7);

        /// <summary>How often the time counted is written down, so a crash loses little of it.</summary>
        private const float SaveEverySeconds = 60f;

        private static State? s_state;
        private static float s_unsavedSeconds;

        private static string FilePath =>
            Path.Combine(Paths.ConfigPath, MyPluginInfo.PLUGIN_GUID + ".state.json");

        private static State Current => s_state ??= Load();

        /// <summary>Call once per frame. Counts only while a pig is actually with her.</summary>
        public static void Tick(bool pigsAlong, float dt)
        {
            var state = Current;
            // Counting stops once the first note has been shown. The second note depends only on
            // the date.
            if (!pigsAlong || state.TimesShown > 0) return;
            // dt is in seconds, so 60 seconds of frames adds one minute.
            state.PigMinutes += dt / 60f;
            s_unsavedSeconds += dt;
            if (s_unsavedSeconds >= SaveEverySeconds) Save();
        }

        /// <summary>0 — leave it alone, 1 — first note, 2 — second note.</summary>
        public static int Due()
        {
            var state = Current;
            if (state.TimesShown == 0 && state.PigMinutes >= FirstAfterMinutes) return 1;
            // Measured in UTC, so clock-zone changes neither shorten nor lengthen the week.
            if (state.TimesShown == 1 && state.FirstShown != null
                && DateTime.UtcNow - state.FirstShown.Value >= SecondAfter) return 2;
            return 0;
        }

        public static void MarkShown()
        {
            var state = Current;
            state.TimesShown++;
            // FirstShown is recorded only on the first showing, so the second showing does not
            // restart the week.
            if (state.TimesShown == 1) state.FirstShown = DateTime.UtcNow;
            Save();
        }

        public static void Open(string url)
        {
            Plugin.Verbose("Opening " + url);
            Application.OpenURL(url);
        }

        private static State Load()
        {
            try
            {
                // A missing file, a file that reads as null, or a read error all give a fresh
                // state. That fresh state is written over the file on the next save.
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<State>(File.ReadAllText(FilePath)) ?? new State();
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Could not read {FilePath}: {ex.Message}"); }
            return new State();
        }

        public static void Save()
        {
            // Cleared before writing, so a failed write waits another minute instead of retrying
            // every frame.
            s_unsavedSeconds = 0f;
            try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(Current, Formatting.Indented)); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Could not save {FilePath}: {ex.Message}"); }
        }

        /// <summary>Small file of its own, apart from the pigs' data.</summary>
        private sealed class State
        {
            public float PigMinutes { get; set; }
            public int TimesShown { get; set; }
            public DateTime? FirstShown { get; set; }
        }
    }
}
