using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GuineaPigsAndTreats;
using GuineaPigsAndTreats.Pigs;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GuineaPigsAndTreats.Tests;

[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>
{
}

/// <summary>Starts the plug-in once per test run, as the example does.</summary>
public sealed class HostFixture
{
    public HostFixture() => Host.Start();
}

/// <summary>The host's part for the tests: the world, frames, keys, and a clean slate between tests.</summary>
internal static class Host
{
    public static string ConfigFolder { get; private set; }
    public static Character Me { get; private set; }
    public static Plugin Plugin { get; private set; }

    public static void Start()
    {
        if (Plugin != null) return;
        ConfigFolder = Path.Combine(Path.GetTempPath(), "gpig-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ConfigFolder);
        Paths.ConfigPath = ConfigFolder;
        Me = GameHost.BuildWorld();
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        Plugin = loader.AddComponent<Plugin>();
        Frames(90);
    }

    public static void Frames(int count, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < count; i++) Engine.Frame(deltaTime);
    }

    public static void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds * 60f));

    /// <summary>Runs frames until the condition holds; false when it never did within the time.</summary>
    public static bool Until(Func<bool> condition, float seconds = 10f)
    {
        for (int i = 0; i < seconds * 60f; i++)
        {
            if (condition()) return true;
            Engine.Frame();
        }
        return condition();
    }

    /// <summary>Presses the key for one frame.</summary>
    public static void Press(Key key)
    {
        Keyboard.current.Press(key);
        Engine.Frame();
    }

    public static List<string> Messages => UnityEngine.Object.FindObjectsByType<PlayerConnectionLog>(FindObjectsSortMode.None)
                                                      .SelectMany(l => l.messages).ToList();

    public static bool Said(string text) => Messages.Any(m => m.Contains(text));

    public static PigDefinition Gerda => PigDefinitions.All.First(d => d.Key == "gerda");
    public static PigDefinition Frida => PigDefinitions.All.First(d => d.Key == "frida");

    /// <summary>Calls a pig as the menu does and waits for it to arrive.</summary>
    public static GuineaPig Call(PigDefinition def)
    {
        PigSummoner.Instance.SetWanted(def, true);
        Until(() => PigSummoner.MyPigs().Any(p => p.Def.Key == def.Key));
        return PigSummoner.MyPigs().FirstOrDefault(p => p.Def.Key == def.Key);
    }

    /// <summary>Sends every pig home, closes the windows, removes other players and puts the character back.</summary>
    public static void Clean()
    {
        Start();
        foreach (PigDefinition def in PigSummoner.AllDefinitions.ToList())
        {
            if (PigSummoner.IsWanted(def)) PigSummoner.Instance.SetWanted(def, false);
        }
        foreach (MenuWindow window in MenuWindow.AllActiveWindows.ToList()) window.Close();
        foreach (var other in PhotonNetwork.PlayerListOthers) PhotonNetwork.RemovePlayer(other);
        Me.transform.position = Vector3.zero;
        Me.transform.rotation = Quaternion.identity;
        Me.data.isClimbing = false;
        Frames(150);
        foreach (PlayerConnectionLog log in UnityEngine.Object.FindObjectsByType<PlayerConnectionLog>(FindObjectsSortMode.None))
            log.messages.Clear();
    }
}
