/*
 * Keeps the session's wanted pig keys and trust values in static state shared by the menu-facing
 * methods, and each Update calls them in order: announce the local mod version, handle the summon
 * key, check other players for the mod every two seconds, then spawn any wanted pig that is
 * missing. Turning a pig off or calling Forget or Refresh destroys its live object at once. A mod
 * mismatch destroys every local pig but keeps their keys in the wanted list, so the spawn pass
 * brings them back once every player matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuineaPigsAndTreats.Net;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace GuineaPigsAndTreats.Pigs;

/// <summary>
/// Owns the pigs the local player has called. Keeps shared rules away from the UI.
/// </summary>
internal sealed class PigSummoner : MonoBehaviour
{
    /// <summary>
    /// Seconds of unscaled time between calls to CheckEveryoneHasMod.
    /// </summary>
    private const float ModCheckInterval = 2f;

    public static PigSummoner Instance { get; private set; }

    // Live trust for the current session. Intentionally not serialized anywhere:
    // every new run starts at zero.
    private static readonly Dictionary<string, float> s_trust = new();

    /// <summary>
    /// Unknown pigs start at 0, and loading the Airport scene clears every stored value.
    /// </summary>
    public static float TrustOf(PigDefinition def) =>
        s_trust.TryGetValue(def.Key, out float value) ? value : 0f;

    public static void RememberTrust(PigDefinition def, float trust) =>
        s_trust[def.Key] = trust;

    private Key _summonKey = Key.G;
    private string _parsedKeyName = "";

    private bool _pausedForUnmoddedPlayers;
    private float _tipAt;
    private float _nextModCheck;

    // Pigs the player wants. Mod checks park them while someone else joins.
    private static readonly List<string> s_wanted = new();
    public const int MaxPigsPerPlayer = 2;

    public static bool IsWanted(PigDefinition def) => s_wanted.Contains(def.Key);

    /// <summary>
    /// A pig already wanted always passes. Otherwise there must be room, so with two keys wanted a
    /// third pig returns false while either of the two still returns true.
    /// </summary>
    public static bool CanCall(PigDefinition def) =>
        s_wanted.Contains(def.Key) || s_wanted.Count < MaxPigsPerPlayer;

    public static IEnumerable<PigDefinition> AllDefinitions =>
        PigDefinitions.All.Concat(CustomPigs.Definitions);

    /// <summary>
    /// Built-in definitions are searched before custom ones. Null means no source knows the key,
    /// and SpawnMissingPigs then drops that key.
    /// </summary>
    private static PigDefinition Resolve(string key)
    {
        PigDefinition def = PigDefinitions.All.FirstOrDefault(d => d.Key == key);
        if (def == null)
        {
            var custom = CustomPigs.Find(key);
            if (custom == null) return null;
            def = CustomPigs.Definition(custom);
        }
        return def;
    }

    // The creator changes a pig's size or coat in place. A pig keeps its
    // size and skin until it goes home, so this drops the live one and the next
    // spawn pass brings it back in its new state.
    public static void Refresh(PigDefinition def)
    {
        // ToList collects the matches before any Destroy call, so destroying never runs inside the
        // lazy query over GuineaPig.All.
        foreach (var pig in MyPigs().Where(p => p.Def.Key == def.Key).ToList())
            PhotonNetwork.Destroy(pig.gameObject);
        // Zero lets the very next Update run the spawn pass instead of waiting out
        // SpawnRetryDelay.
        if (Instance != null) Instance._nextSpawnAttempt = 0f;
    }

    /// <summary>
    /// Unlike switching a pig off, this also drops its trust and shows no message.
    /// </summary>
    public static void Forget(PigDefinition def)
    {
        s_wanted.Remove(def.Key);
        s_trust.Remove(def.Key);
        foreach (var pig in MyPigs().Where(p => p.Def.Key == def.Key).ToList())
            PhotonNetwork.Destroy(pig.gameObject);
    }

    private void Awake()
    {
        Instance = this;
        // An Airport load resets trust and schedules the menu tip eight unscaled seconds later.
        SceneManager.sceneLoaded += (scene, _) =>
        {
            if (scene.name == "Airport")
            {
                s_trust.Clear();
                if (Plugin.ShowMenuTip.Value) _tipAt = Time.unscaledTime + 8f;
            }
        };
    }

    public void SetWanted(PigDefinition def, bool wanted)
    {
        if (wanted)
        {
            // The cap counts distinct keys, so re-enabling a pig that is already wanted skips this
            // check.
            if (!s_wanted.Contains(def.Key) && s_wanted.Count >= MaxPigsPerPlayer)
            {
                ShowMessage(Lang.Get("menu.max_pigs", ("max", MaxPigsPerPlayer)));
                return;
            }
            // Players still inside PigNetwork's join grace period are not listed yet, so a fresh
            // joiner does not block summoning.
            var missing = PigNetwork.PlayersWithoutMod();
            if (missing.Count > 0)
            {
                ShowMessage(Lang.Get("menu.missing_mod", ("names", string.Join(", ", missing))));
                return;
            }
            // The Contains guard keeps keys unique, which keeps Count equal to the number of
            // distinct pigs.
            if (!s_wanted.Contains(def.Key)) s_wanted.Add(def.Key);
            _nextSpawnAttempt = 0f;
        }
        else if (s_wanted.Remove(def.Key))
        {
            foreach (var pig in MyPigs().Where(p => p.Def.Key == def.Key).ToList())
                PhotonNetwork.Destroy(pig.gameObject);
            ShowMessage(Lang.ForPig(def, "msg.went_home"));
        }
    }

    public static string MissingModWarning()
    {
        var missing = PigNetwork.PlayersWithoutMod();
        return missing.Count > 0
            ? Lang.Get("menu.missing_mod", ("names", string.Join(", ", missing)))
            : "";
    }

    private void Update()
    {
        // Runs every frame, but it returns early once the local player's property is set in this
        // room.
        PigNetwork.AnnounceLocalPlayer();
        RefreshSummonKey();
        CoatTextures.Pump();
        Treats.PeaGas.Tick();

        if (SummonKeyPressed()) UI.PigMenuWindow.Toggle();

        // A _tipAt of zero means no tip is pending. The tip also waits until a local character
        // exists.
        if (_tipAt > 0f && Time.unscaledTime >= _tipAt && Character.localCharacter != null)
        {
            _tipAt = 0f;
            if (Plugin.ShowMenuTip.Value)
                ShowMessage(Lang.Get("msg.menu_tip", ("key", Plugin.SummonKey.Value.ToUpperInvariant())));
        }

        if (Time.unscaledTime >= _nextModCheck)
        {
            _nextModCheck = Time.unscaledTime + ModCheckInterval;
            CheckEveryoneHasMod();
        }

        if (s_wanted.Count > 0 && !_pausedForUnmoddedPlayers && Time.unscaledTime >= _nextSpawnAttempt)
        {
            // The delay is set before CanSpawnNow, so a pass that cannot spawn waits 1.5 s before
            // trying again.
            _nextSpawnAttempt = Time.unscaledTime + SpawnRetryDelay;
            if (CanSpawnNow()) SpawnMissingPigs();
        }

        PigSocial.Tick(Time.deltaTime);
        UI.CommandWheel.Tick();
        UI.Support.Tick(MyPigs().Any(), Time.unscaledDeltaTime);
    }

    private void CheckEveryoneHasMod()
    {
        if (s_wanted.Count == 0) return;
        var missing = PigNetwork.PlayersWithoutMod();
        // The pause latches. Pigs are destroyed and the message shown once per mismatch, and the
        // wanted keys survive so Update respawns them after the pause clears.
        if (missing.Count > 0 && !_pausedForUnmoddedPlayers)
        {
            _pausedForUnmoddedPlayers = true;
            foreach (var pig in MyPigs().ToList())
                PhotonNetwork.Destroy(pig.gameObject);
            ShowMessage(Lang.Get("menu.missing_mod", ("names", string.Join(", ", missing))));
        }
        else if (missing.Count == 0 && _pausedForUnmoddedPlayers)
        {
            _pausedForUnmoddedPlayers = false;
        }
    }

    private const float SpawnRetryDelay = 1.5f;
    private float _nextSpawnAttempt;

    // Only spawn once the local character is alive, has been on solid ground
    // for a moment, and the room is ready.
    private static bool CanSpawnNow()
    {
        var character = Character.localCharacter;
        // groundedFor above one second stops spawns mid-jump or just after landing.
        return character != null && !character.data.dead
            && character.data.isGrounded && character.data.groundedFor > 1f
            && PhotonNetwork.InRoom && PhotonNetwork.IsMessageQueueRunning
            && !string.IsNullOrEmpty(PigNetwork.PrefabId);
    }

    private static void SpawnMissingPigs()
    {
        var character = Character.localCharacter;

        // If the flat look direction is near zero, the character's forward is used so Normalize
        // gets a usable vector.
        Vector3 look = character.data.lookDirection_Flat.sqrMagnitude > 0.01f
            ? character.data.lookDirection_Flat
            : character.transform.forward;
        look.y = 0f;
        look.Normalize();
        // Up crossed with look points to the player's right. For look (0,0,1), side is (1,0,0), so
        // sideIndex 0 places the pig at groundPos + (-0.6, 0, 2).
        Vector3 side = Vector3.Cross(Vector3.up, look);

        // The loop works on a copy because unresolvable keys are removed from s_wanted during it.
        var wanted = s_wanted.ToList();
        foreach (string key in wanted)
        {
            var def = Resolve(key);
            if (def == null) { s_wanted.Remove(key); continue; }

            bool alreadyHere = MyPigs().Any(p => p.Def.Key == key);
            if (alreadyHere) continue;

            // A built-in pig's side comes from its Id parity, so Id 3 gives 1 and stands on the
            // right. A custom pig takes the right only when one of this player's pigs already
            // stands on the left.
            int sideIndex = def.IsCustom
                ? (MyPigs().Any(p => p.LeftSide) ? 1 : 0)
                : def.Id % 2;
            // Two metres in front of the feet, 0.6 m to the left when sideIndex is 0 (a LeftSide pig)
            // and to the right otherwise. The rotation faces the pig back at the player.
            Vector3 position = character.data.groundPos + look * 2f + side * (sideIndex == 0 ? -0.6f : 0.6f);
            Quaternion rotation = Quaternion.LookRotation(-look);

            // Custom pigs send their full network data. Built-in ones send only their Id and the
            // configured size.
            object[] data = def.IsCustom
                ? CustomPigs.NetworkData(def, Plugin.PigSize.Value, sideIndex == 0)
                : new object[] { def.Id, Plugin.PigSize.Value };
            PhotonNetwork.Instantiate(PigNetwork.PrefabId, position, rotation, 0, data);
            ShowMessage(Lang.ForPig(def, "msg.arrived"));
        }
    }

    public static IEnumerable<GuineaPig> MyPigs() =>
        GuineaPig.All.Where(p => p != null && p.photonView.IsMine);

    private void RefreshSummonKey()
    {
        string configured = Plugin.SummonKey.Value;
        // Caching the raw string means parsing, and any warning, happens once per configured
        // value.
        if (configured == _parsedKeyName) return;

        _parsedKeyName = configured;
        // The parse ignores case and surrounding spaces. Key.None is rejected and falls back to G.
        if (Enum.TryParse(configured.Trim(), true, out Key key) && key != Key.None)
        {
            _summonKey = key;
            return;
        }

        _summonKey = Key.G;
        Plugin.Log.LogWarning($"Unknown SummonKey '{configured}', using G.");
    }

    private bool SummonKeyPressed()
    {
        var keyboard = Keyboard.current;
        if (keyboard == null || !keyboard[_summonKey].wasPressedThisFrame)
            return false;
        // The menu key always works while the menu is open, so it can close the menu. Opening it
        // needs a locked cursor, no petting window and no input-blocking game window.
        if (Character.localCharacter == null || UI.PigCreatorWindow.IsOpenNow) return false;
        if (UI.PigMenuWindow.Instance != null && UI.PigMenuWindow.Instance.isOpen) return true;

        return !UI.PettingWindow.IsActive
            && Cursor.lockState == CursorLockMode.Locked
            && (GUIManager.instance == null || !GUIManager.instance.windowBlockingInput);
    }

    public static void ShowMessage(string text)
    {
        Plugin.Log.LogInfo(text);
        // The lookup result is cached. When nothing is found the field stays null, so the next
        // call searches again.
        if (s_messageLog == null)
            s_messageLog = UnityEngine.Object.FindAnyObjectByType<PlayerConnectionLog>();
        if (s_messageLog != null)
            s_messageLog.AddMessage("<color=#F2C46D>" + UI.UiKit.KeepKoreanWords(text) + "</color>");
    }
    private static PlayerConnectionLog s_messageLog;
}
