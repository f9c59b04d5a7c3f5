/*
 * These tests drive the guinea pig mod through the shared Host: pressing keys, clicking buttons in
 * the pig menu and creator windows, then checking the saved pigs file, the summoned pigs and what
 * the game said. One test walks a pig through creation, summoning, a cancelled edit, a saved edit
 * and rehoming. The others cover CustomPigs' network data, studio portraits, PigLook byte packing,
 * name cleaning and recovery from a broken pigs file. Click waits a frame before and after each
 * press, so windows opened by the previous step exist when the next button is searched.
 * ResetCustomPigs clears the cached pig list, so the next use of CustomPigs reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.UI;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace GuineaPigsAndTreats.Tests;

/// <summary>
/// In xUnit, tests in one collection never run in parallel, which these tests need because they
/// share Host state and the pigs file.
/// </summary>
[Collection("Host")]
public class CustomPigTests
{
    static string PigsFile => Path.Combine(Host.ConfigFolder, "GalteTo.GuineaPigsAndTreats.pigs.json");

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts after Host.Clean().
    /// </summary>
    public CustomPigTests() => Host.Clean();

    [Fact]
    public void CreateEditCancelSaveAndRehomeThroughTheMenuAndTheCreator()
    {
        UnityEngine.Random.InitState(11);
        try
        {
            Host.Press(Key.G);
            var menu = PigMenuWindow.Instance;
            Create("Nibbles");
            Create("Pepper");
            Assert.Equal(new[] { "Nibbles", "Pepper" }, Saved().Select(p => p.Name));
            CustomPig nib = CustomPigs.All[0];
            Assert.Contains(Card(nib.Key).GetComponentsInChildren<TMP_Text>(), t => t.text == "Nibbles");

            Click(menu, "Call", nib.Key);
            Assert.True(Host.Until(() => PigSummoner.MyPigs().Any(p => p.Def.Key == nib.Key)));
            Assert.True(Host.Said("Nibbles is here!"));

            string json = File.ReadAllText(PigsFile);
            // Picks a colour that is sure to differ from the current one, so the edit shows in
            // both the file and the summoned pig.
            CoatColor colour = nib.Look.Color1 == CoatColor.Red ? CoatColor.Cream : CoatColor.Red;
            Click(menu, "Edit", nib.Key);
            var creator = PigCreatorWindow.Instance;
            creator.GetComponentInChildren<TMP_InputField>().text = "Changed";
            Click(creator, "Swatch_" + colour);
            Click(creator, "Dutch");
            Assert.Contains(creator.GetComponentsInChildren<TMP_Text>(), t => t.text.StartsWith("Light colour"));
            // Cancel must undo the name, swatch and pattern changes: the file text and the
            // in-memory name both stay as they were.
            Click(creator, "Cancel");
            Assert.Equal((json, "Nibbles"), (File.ReadAllText(PigsFile), CustomPigs.Find(nib.Key).Name));

            Click(menu, "Edit", nib.Key);
            Click(creator, "Swatch_" + colour);
            Click(creator, "Save");
            Assert.Equal(colour, Saved()[0].Look.Color1);
            Assert.True(Host.Until(() => PigSummoner.MyPigs().Any(p => p.Def.Key == nib.Key && p.Def.Look.Color1 == colour)));

            Click(menu, "Rehome", nib.Key);
            // Rehoming needs a second, confirming button inside the same card.
            Click(menu, "Really rehome?", nib.Key);
            Assert.True(Host.Said("Nibbles has gone to a loving new home."));
            Assert.Equal(new[] { "Pepper" }, Saved().Select(p => p.Name));
            Assert.Null(Card(nib.Key));
            Assert.True(Host.Until(() => !PigSummoner.MyPigs().Any(p => p.Def.Key == nib.Key), 1f));
        }
        finally
        {
            // ToList copies the list first, since Delete changes CustomPigs.All while it is being
            // looped over.
            foreach (CustomPig pig in CustomPigs.All.ToList())
            {
                PigSummoner.Forget(CustomPigs.Definition(pig));
                CustomPigs.Delete(pig);
            }
            File.Delete(PigsFile);
            ResetCustomPigs();
        }
    }

    [Fact]
    public void NetworkDataRoundTripsToTheSameDefinitionAndRefusesOtherData()
    {
        var look = new PigLook { Body = CoatBody.Crested, Pattern = CoatPattern.Dalmatian, Color1 = CoatColor.Cream, Color2 = CoatColor.Slate, Seed = 4711, Eyes = EyeColor.Red };
        PigDefinition def = CustomPigs.Build("custom_net", "Pebble", 'm', PigPersonality.Explorer, look);
        object[] data = CustomPigs.NetworkData(def, 1.5f, true);
        PigDefinition back = CustomPigs.FromNetwork(data, out bool left);
        Assert.Equal(("custom_net", "Pebble", 'm', PigPersonality.Explorer, look, true), (back.Key, back.DisplayName, back.Gender, back.Personality, back.Look, left));

        Assert.Null(CustomPigs.FromNetwork(null, out _));
        Assert.Null(CustomPigs.FromNetwork(data.Take(7).ToArray(), out _));
        // Replacing the first element with a byte 1 must also be refused.
        Assert.Null(CustomPigs.FromNetwork(data.Skip(1).Prepend((object)(byte)1).ToArray(), out _));
        object[] odd = (object[])data.Clone();
        // Out-of-range fields fall back instead of failing: the markup name becomes "bPebble/b",
        // the gender byte 'x' becomes 'f', personality 9 becomes Normal, a null look becomes the
        // default PigLook, and byte 0 at index 2 gives left false.
        odd[2] = (byte)0; odd[4] = "<b>Pebble</b>\n"; odd[5] = (byte)'x'; odd[6] = (byte)9; odd[7] = null;
        PigDefinition odder = CustomPigs.FromNetwork(odd, out left);
        Assert.Equal(("bPebble/b", 'f', PigPersonality.Normal, new PigLook(), false), (odder.DisplayName, odder.Gender, odder.Personality, odder.Look, left));
    }

    [Fact]
    public void StudioPortraitOfACustomPigCompletesAndFiresPortraitReady()
    {
        PigDefinition def = CustomPigs.Build("custom_sitter", "Sitter", 'f', PigPersonality.Calm, new PigLook { Seed = 321 });
        var ready = new List<string>();
        Action<string> onReady = ready.Add;
        PigStudio.PortraitReady += onReady;
        try
        {
            Assert.Null(PigStudio.Portrait(def));
            Assert.True(Host.Until(() => ready.Contains(def.Key), 5f));
            var badge = Assert.IsType<Texture2D>(PigStudio.Portrait(def));
            // The portrait's corner is transparent and its centre opaque.
            Assert.Equal((0f, 1f), (badge.GetPixel(0, 0).a, badge.GetPixel(128, 128).a));
        }
        finally
        {
            PigStudio.PortraitReady -= onReady;
        }
    }

    [Fact]
    public void PigLookPacksClampsUnknownBytesAndNormalizes()
    {
        var look = new PigLook { Body = CoatBody.Teddy, Pattern = CoatPattern.Tortoise, Color1 = CoatColor.Red, Color2 = CoatColor.Black, Color3 = CoatColor.Cream, Seed = -123456789, Eyes = EyeColor.Red };
        byte[] bytes = look.ToBytes();
        Assert.Equal(look, PigLook.FromBytes(bytes));

        // Bytes 0 to 2 and byte 9 get out-of-range values, which fall back to Smooth, Self, White
        // and Dark eyes, while Color2 and the seed come through unchanged.
        bytes[0] = bytes[1] = bytes[2] = 200;
        bytes[9] = 7;
        PigLook clamped = PigLook.FromBytes(bytes);
        Assert.Equal((CoatBody.Smooth, CoatPattern.Self, CoatColor.White, CoatColor.Black, EyeColor.Dark, -123456789),
            (clamped.Body, clamped.Pattern, clamped.Color1, clamped.Color2, clamped.Eyes, clamped.Seed));
        // An array too short to hold a look decodes as the default look.
        Assert.Equal(new PigLook(), PigLook.FromBytes(new byte[3]));

        var hairless = PigLook.FromBytes(new PigLook { Body = CoatBody.Hairless, Pattern = CoatPattern.Dutch, Color3 = CoatColor.White }.ToBytes());
        Assert.Equal((CoatPattern.Skin, CoatColor.Pink, CoatColor.Cocoa, CoatColor.Pink),
            (hairless.Pattern, hairless.Color1, hairless.Color2, hairless.Color3));
        var furred = new PigLook { Body = CoatBody.Long, Pattern = CoatPattern.SkinPatches, Color1 = CoatColor.Rose, Color2 = CoatColor.Slate, Color3 = CoatColor.Ebony };
        furred.Normalize();
        Assert.Equal((CoatPattern.Self, CoatColor.Golden, CoatColor.Slate, CoatColor.White),
            (furred.Pattern, furred.Color1, furred.Color2, furred.Color3));
    }

    [Fact]
    public void CleanNameDropsMarkupAndControlsThenTrimsAndCutsToTwenty()
    {
        // The surrounding whitespace, the control character and the angle brackets go, and the
        // inner space stays.
        Assert.Equal("bNib bles/b", CustomPigs.CleanName("  <b>Nib\u0007 bles</b>\t "));
        // The 27 characters are cut to 20, and the trailing space left by the cut is trimmed,
        // leaving 19.
        Assert.Equal("Abcdefghijklmnopqrs", CustomPigs.CleanName("Abcdefghijklmnopqrs tuvwxyz"));
        Assert.Equal("", CustomPigs.CleanName(null));
    }

    [Fact]
    public void BrokenPigsJsonLoadsAsNoPigsIsLoggedAndKeptAsideFromTheNextSave()
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        File.WriteAllText(PigsFile, "[{\"Id\": \"x\", \"Name\": ");
        ResetCustomPigs();
        try
        {
            Console.SetOut(log);
            Assert.Empty(CustomPigs.All);
            Assert.Contains("Could not read " + PigsFile, log.ToString());
            CustomPigs.Save(new CustomPig { Name = "Nibbles" });
            // The first save after a failed load moves the broken text aside to a .bad file
            // instead of overwriting it.
            Assert.Equal("[{\"Id\": \"x\", \"Name\": ", File.ReadAllText(PigsFile + ".bad"));
        }
        finally
        {
            Console.SetOut(console);
            File.Delete(PigsFile);
            File.Delete(PigsFile + ".bad");
            ResetCustomPigs();
        }
    }

    static void Create(string name)
    {
        Click(PigMenuWindow.Instance, "New guinea pig");
        PigCreatorWindow.Instance.GetComponentInChildren<TMP_InputField>().text = name;
        Click(PigCreatorWindow.Instance, "Save");
    }

    /// <summary>
    /// Reads the file directly rather than through CustomPigs, so the assertions check what was
    /// actually written.
    /// </summary>
    static List<CustomPig> Saved() => JsonConvert.DeserializeObject<List<CustomPig>>(File.ReadAllText(PigsFile));

    static Transform Card(string key) =>
        PigMenuWindow.Instance.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "Card_" + key);

    // The button named or labelled so, inside the pig's card when a key is given.
    static void Click(MenuWindow window, string label, string key = null)
    {
        Host.Frames(1);
        Component root = key == null ? window : Card(key);
        Button button = root.GetComponentsInChildren<Button>()
            .First(b => b.name == label || b.GetComponentInChildren<TMP_Text>()?.text == label);
        button.onClick.Invoke();
        Host.Frames(1);
    }

    /// <summary>
    /// Clears the private static cache through reflection, since the tests have no public way to do
    /// it.
    /// </summary>
    static void ResetCustomPigs() =>
        typeof(CustomPigs).GetField("s_pigs", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
}
