/*
 * Drives the pig menu as a player would: the summon key G toggles it, and buttons are found by
 * their exact label, on a card named "Card_" plus the pig's key where needed, then clicked through
 * onClick. Tests cover calling and sending home, the two-pig cap, the layout switch and the
 * viewer, the first-run tip, the side a pig keeps, the support prompt saved to a state file, and
 * the key binding overlay. Settings and files that a test changes are put back in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.UI;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace GuineaPigsAndTreats.Tests;

[Collection("Host")]
public class MenuTests
{
    public MenuTests() => Host.Clean();

    static PigMenuWindow Menu => PigMenuWindow.Instance!;

    static Button Labelled(Component root, string text) => root.GetComponentsInChildren<Button>()
        .FirstOrDefault(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text == text);

    static Button OnCard(PigDefinition def, string text) =>
        Labelled(Menu.GetComponentsInChildren<Transform>().First(t => t.name == "Card_" + def.Key), text);

    /// <summary>
    /// Matches any text that contains the given part, unlike Labelled, which needs the whole label.
    /// </summary>
    static bool Shows(Component root, string text) =>
        root.GetComponentsInChildren<TextMeshProUGUI>().Any(t => t.text.Contains(text));

    [Fact]
    public void SummonKeyOpensAndClosesTheMenu()
    {
        Host.Press(Key.G);
        Assert.True(Menu.isOpen);
        Host.Press(Key.G);
        Assert.False(Menu.isOpen);
    }

    [Fact]
    public void CallSpawnsThePigBesideThePlayerAndSendHomeRemovesIt()
    {
        Host.Press(Key.G);
        OnCard(Host.Frida, "Call").onClick.Invoke();
        Assert.True(Host.Until(() => PigSummoner.MyPigs().Any()));
        Assert.True(Host.Said("Frida is here!"));
        // A called pig appears between 1.5 and 3 units from the player.
        Assert.InRange(Vector3.Distance(PigSummoner.MyPigs().Single().transform.position, Host.Me.transform.position), 1.5f, 3f);

        Host.Frames(15);
        OnCard(Host.Frida, "Send home").onClick.Invoke();
        Host.Frames(2);
        Assert.Empty(PigSummoner.MyPigs());
    }

    [Fact]
    public void AThirdPigIsRefusedAtTheCap()
    {
        // A fixed seed makes CreateRandom give the same extra pig each run; the pig is deleted
        // again in finally.
        UnityEngine.Random.InitState(8);
        CustomPig extra = CustomPigs.CreateRandom();
        CustomPigs.Save(extra);
        try
        {
            Host.Call(Host.Frida);
            Host.Call(Host.Gerda);
            Host.Press(Key.G);
            Button call = OnCard(CustomPigs.Definition(extra), "Call");
            Host.Frames(15);
            Assert.False(call.interactable);
            Assert.True(Shows(Menu, "at most 2 guinea pigs"));
            // Clicking the disabled button anyway is still refused with a message, and the count
            // stays 2.
            call.onClick.Invoke();
            Host.Frames(100);
            Assert.True(Host.Said("You can take at most 2 guinea pigs along at a time."));
            Assert.Equal(2, PigSummoner.MyPigs().Count());
        }
        finally { CustomPigs.Delete(extra); }
    }

    [Fact]
    public void ViewOpensTheViewerAndTheLayoutButtonWritesMenuLayoutAndShowsIt()
    {
        // Cards sit under a "Slides" parent only in the carousel layout.
        bool CardsInCarousel() => Menu.GetComponentsInChildren<Transform>().Any(t => t.name == "Card_frida" && t.parent.name == "Slides");
        try
        {
            Host.Press(Key.G);
            Assert.False(CardsInCarousel());
            Labelled(Menu, "Carousel").onClick.Invoke();
            Assert.Equal("carousel", Plugin.MenuLayout.Value);
            // The setting changes at once; the cards move a frame later.
            Host.Frames(1);
            Assert.True(CardsInCarousel());
            Labelled(Menu, "List view").onClick.Invoke();
            Assert.Equal("list", Plugin.MenuLayout.Value);
            Host.Frames(1);
            Assert.False(CardsInCarousel());
            OnCard(Host.Gerda, "View").onClick.Invoke();
            Assert.False(Menu.isOpen);
            Assert.True(PigViewerWindow.Instance!.isOpen);
        }
        finally { Plugin.MenuLayout.Value = "list"; }
    }

    [Fact]
    public void MenuTipShowsAfterTheAirportLoadsUntilTheMenuIsFirstOpened()
    {
        bool old = Plugin.ShowMenuTip.Value;
        string tip = "Press G to call your guinea pigs.";
        try
        {
            Plugin.ShowMenuTip.Value = true;
            // Additive: a single load would unload the shared world; the plug-in does not look at the mode.
            SceneManager.LoadScene("Airport", LoadSceneMode.Additive);
            // The tip has not appeared 7 seconds after the load but has by 9.
            Host.Seconds(7);
            Assert.False(Host.Said(tip));
            Host.Seconds(2);
            Assert.True(Host.Said(tip));

            Host.Press(Key.G);
            Host.Press(Key.G);
            Assert.False(Plugin.ShowMenuTip.Value);
            SceneManager.LoadScene("Airport", LoadSceneMode.Additive);
            Host.Seconds(9);
            // Opening the menu turned the tip off, so the second load adds nothing and the earlier
            // line is the only one.
            Assert.Single(Host.Messages, m => m.Contains(tip));
        }
        finally { Plugin.ShowMenuTip.Value = old; }
    }

    [Fact]
    public void ACalledPigAppearsOnTheSideItKeeps()
    {
        Host.Me.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Host.Frames(2);
        // Turned 90° about y, the character faces +x, and up × right is (0, 0, -1), its right-hand
        // side. A left-side pig therefore lands below -0.3 and a right-side one above 0.3.
        Vector3 side = Vector3.Cross(Vector3.up, Vector3.right);
        foreach (PigDefinition def in new[] { Host.Gerda, Host.Frida })
        {
            GuineaPig pig = Host.Call(def);
            float across = Vector3.Dot(pig.transform.position - Host.Me.transform.position, side);
            // Host.Gerda keeps the left side and Host.Frida the right.
            Assert.Equal(def == Host.Gerda, pig.LeftSide);
            Assert.True(pig.LeftSide ? across < -0.3f : across > 0.3f, $"{def.Key}: {across}");
        }
    }

    /// <summary>
    /// Support caches its state in this private static; setting it to null makes the next use read
    /// the file again.
    /// </summary>
    static readonly FieldInfo SupportState = typeof(Support).GetField("s_state", BindingFlags.NonPublic | BindingFlags.Static)!;

    [Fact]
    public void SupportPromptIsDueAfterAnHourWithPigsAndAgainAWeekLater()
    {
        string file = Path.Combine(Host.ConfigFolder, Plugin.Id + ".state.json");
        File.Delete(file);
        SupportState.SetValue(null, null);
        try
        {
            Host.Call(Host.Frida);
            // 708 frames of 5 s are 59 minutes with a pig out, so the prompt is not yet due. 24
            // more frames bring the total to 61 minutes, and the prompt shows.
            Host.Frames(59 * 12, 5f);
            Host.Press(Key.G);
            Assert.False(Shows(Menu, "Enjoying the guinea pigs?"));
            Host.Press(Key.G);
            Host.Frames(24, 5f);
            Host.Press(Key.G);
            Assert.True(Shows(Menu, "Enjoying the guinea pigs?"));
            Assert.False(Shows(Menu, "last time"));
            Host.Press(Key.G);
            var state = JObject.Parse(File.ReadAllText(file));
            // Showing the prompt writes TimesShown 1 and a FirstShown of now to the file.
            Assert.Equal(1, (int)state["TimesShown"]);
            Assert.InRange(DateTime.UtcNow - (DateTime)state["FirstShown"], TimeSpan.Zero, TimeSpan.FromMinutes(1));

            Host.Press(Key.G);
            // The prompt does not show again on the next open.
            Assert.False(Shows(Menu, "Enjoying the guinea pigs?"));
            Host.Press(Key.G);

            // A week later: the file as a new session finds it.
            state["FirstShown"] = DateTime.UtcNow - TimeSpan.FromDays(7) - TimeSpan.FromMinutes(1);
            // With FirstShown backdated past a week and the cache cleared, the next open shows the
            // "last time" wording and TimesShown becomes 2.
            File.WriteAllText(file, state.ToString());
            SupportState.SetValue(null, null);
            Host.Press(Key.G);
            Assert.True(Shows(Menu, "last time"));
            Host.Press(Key.G);
            Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(file))["TimesShown"]);
        }
        finally
        {
            File.Delete(file);
            SupportState.SetValue(null, null);
        }
    }

    [Fact]
    public void KeysPanelWritesTheChosenKeyAndRefusesAGameKeyAndTheMenuKeyToARowThatIsOff()
    {
        Canvas canvas = UiKit.CreateCanvas("KeysTest", 700);
        bool closed = false;
        (string old, string menu) = (Plugin.CommandKey.Value, Plugin.SummonKey.Value);
        try
        {
            // Clicking a row's key button makes the next pressed key its binding.
            KeysOverlay.Show((RectTransform)canvas.transform, () => closed = true);
            Transform row = canvas.GetComponentsInChildren<Transform>().First(t => t.name == "Row_keys.commands");
            Button key = row.GetComponentInChildren<Button>();
            key.onClick.Invoke();
            Host.Press(Key.F8);
            Assert.Equal("F8", Plugin.CommandKey.Value);

            key.onClick.Invoke();
            Host.Press(Key.W);
            // W belongs to the game, so the binding stays F8 and a message says why.
            Assert.Equal("F8", Plugin.CommandKey.Value);
            Assert.True(Shows(canvas, "W is already used by the game."));

            key.onClick.Invoke();
            Host.Press(Key.Delete);
            key.onClick.Invoke();
            Host.Press(Key.G);
            // Delete clears the binding to an empty string. With the row off, G, the menu key, is
            // still refused there and stays the summon key.
            Assert.Equal(("", "G"), (Plugin.CommandKey.Value, Plugin.SummonKey.Value));

            Labelled(canvas, "Done").onClick.Invoke();
            Assert.True(closed);
            Assert.False(KeysOverlay.IsOpen);
        }
        finally
        {
            (Plugin.CommandKey.Value, Plugin.SummonKey.Value) = (old, menu);
            UnityEngine.Object.Destroy(canvas.gameObject);
            Host.Frames(1);
        }
    }
}
