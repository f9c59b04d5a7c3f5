/*
 * Checks localisation: the embedded English table, JSON tables placed in a Lang folder beside the
 * plug-in assembly, the menu's language button, gender variants of keys, and fallbacks. WithFiles
 * writes the given files, clears Lang's cache and runs the body. In finally it deletes the files
 * and clears the cache again, so later tests see the built-in text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.UI;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace GuineaPigsAndTreats.Tests;

// Lang keeps its tables for the session; tests that add files clear its private cache so the
// plug-in's own LoadTables reads them, as it would on the next start.
[Collection("Host")]
public class LangTests
{
    public LangTests() => Host.Clean();

    static string Folder => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "Lang");

    static void Reload() =>
        typeof(Lang).GetField("s_tables", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

    static void WithFiles(Action body, params (string Name, string Json)[] files)
    {
        // The folder is deleted afterwards only if this call created it.
        bool made = !Directory.Exists(Folder);
        Directory.CreateDirectory(Folder);
        try
        {
            foreach (var (name, json) in files) File.WriteAllText(Path.Combine(Folder, name), json);
            Reload();
            body();
        }
        finally
        {
            foreach (var (name, _) in files) File.Delete(Path.Combine(Folder, name));
            if (made) Directory.Delete(Folder, true);
            Reload();
        }
    }

    static Button Labelled(string text) => PigMenuWindow.Instance!.GetComponentsInChildren<Button>()
        .FirstOrDefault(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text == text);

    [Fact]
    public void EmbeddedTableIsUsedAFileBesideTheDllOverridesItAndTheLanguageButtonCycles()
    {
        try
        {
            Host.Press(Key.G);
            Assert.NotNull(Labelled("Call"));
            // The label shows Auto with the resolved language. Clicking sets "en", and a frame
            // later the rebuilt button cycles back to "auto".
            Labelled("Language: Auto (English)").onClick.Invoke();
            Assert.Equal("en", Plugin.Language.Value);
            Host.Frames(1);
            Labelled("Language: English").onClick.Invoke();
            Assert.Equal("auto", Plugin.Language.Value);
            Host.Press(Key.G);
        }
        finally { Plugin.Language.Value = "auto"; }

        // The file overrides only menu.call; View still comes from the embedded table.
        WithFiles(() =>
        {
            Host.Press(Key.G);
            Assert.NotNull(Labelled("Fetch"));
            Assert.NotNull(Labelled("View"));
            Host.Press(Key.G);
        }, ("en.json", "{\"menu.call\": \"Fetch\"}"));
    }

    [Fact]
    public void GenderedKeysFallBackAndAMalformedFileIsSkipped()
    {
        var log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try
        {
            WithFiles(() =>
            {
                Plugin.Language.Value = "yy";
                // xx.json is malformed, so it is left out of Available and only a console line
                // names it; Console.Out is captured above to read that line.
                Assert.Equal(new[] { "en", "yy" }, Lang.Available);
                Assert.Contains("Could not read translation", log.ToString());
                Assert.Contains("xx.json", log.ToString());

                var tom = new PigDefinition { Key = "t", CustomName = "Tom", Gender = 'm' };
                var ann = new PigDefinition { Key = "a", CustomName = "Ann", Gender = 'f' };
                // Gender 'm' picks the "#m" variant, while gender 'f' gets the plain key even
                // though an "#f" entry exists.
                Assert.Equal("Y Tom m", Lang.ForPig(tom, "msg.arrived"));
                Assert.Equal("Y Ann f", Lang.ForPig(ann, "msg.arrived"));
                // A key missing from yy.json falls back to English, and an unknown key comes back
                // as itself.
                Assert.Equal("Tom looks up at you. He wants a cuddle.", Lang.ForPig(tom, "msg.wants_cuddle"));
                Assert.Equal("Call", Lang.Get("menu.call"));
                Assert.Equal("no.such.key", Lang.Get("no.such.key"));
            }, ("yy.json", "{\"msg.arrived\": \"Y {pig} f\", \"msg.arrived#m\": \"Y {pig} m\", \"msg.arrived#f\": \"wrong\"}"),
               ("xx.json", "{ \"menu.call\": "));
        }
        finally
        {
            Console.SetOut(console);
            Plugin.Language.Value = "auto";
        }
    }
}
