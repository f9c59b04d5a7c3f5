using ExitGames.Client.Photon;
using GuineaPigsAndTreats.Net;
using GuineaPigsAndTreats.UI;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GuineaPigsAndTreats.Pigs;

internal sealed class PigSummoner : MonoBehaviour
{
    public static PigSummoner? Instance { get; private set; }
	/// <summary>
	/// Limit on distinct wanted pigs, checked in SetWanted and CanCall.
	/// </summary>
	public const int MaxPigsPerPlayer = 2;
	private Key _summonKey = Key.G;
    private string _parsedKeyName = "";
    private bool _pausedForUnmoddedPlayers;
    private float _nextModCheck;
    private float _nextSpawnAttempt;
    private const float ModCheckInterval = 2f;
    private const float SpawnRetryDelay = 1.5f;

    // The pigs you've asked for, and how much each one trusts you. Both plain static data: they
    // outlive a pig's despawn (which fires on scene changes) and anyone's instance. Trust clears
    // when a run begins, so each run starts over.
    private static readonly HashSet<byte> s_wanted = new HashSet<byte>();
    private static readonly Dictionary<byte, float> s_trust = new Dictionary<byte, float>();

    public static float TrustOf(PigDefinition def)
        => s_trust.TryGetValue(def.Id, out var value) ? value : 0;

    /// <summary>Remembers your own pig's trust.</summary>
    public static void RememberTrust(PigDefinition def, float trust) => s_trust[def.Id] = trust;

    /// <summary>Which pigs you've called.</summary>
    public static bool IsWanted(PigDefinition def) => s_wanted.Contains(def.Id);

    /// <summary>Whether calling another pig is allowed right now - unwanted frees a slot to use.</summary>
    public static bool CanCall(PigDefinition def) => s_wanted.Contains(def.Id) || s_wanted.Count < MaxPigsPerPlayer;

    /// <summary>Asks for a pig, or sends it home. Calling one needs a free slot and everyone in
    /// the room to have the mod; the pig then arrives as soon as you can spawn it.</summary>
    public void SetWanted(PigDefinition def, bool wanted)
    {
        if (wanted)
        {
            // Re-asking for an already wanted pig does not count against the limit.
            if (!s_wanted.Contains(def.Id) && s_wanted.Count >= MaxPigsPerPlayer)
            {
                ShowMessage(Lang.Get("menu.max_pigs", ("max", MaxPigsPerPlayer)));
                return;
            }
            var missing = PigNetwork.PlayersWithoutMod();
            if (missing.Count > 0)
            {
                ShowMessage(Lang.Get("menu.missing_mod", ("names", string.Join(", ", missing))));
                return;
            }
            s_wanted.Add(def.Id);
            // Zero lets the next Update try at once instead of waiting for the retry delay.
            _nextSpawnAttempt = 0; // arrive right away if we're standing somewhere we can stand
        }
        else if (s_wanted.Remove(def.Id))
        {
            // ToList first, since Destroy changes the set being enumerated.
            foreach (var pig in MyPigs().Where(p => p.Def == def).ToList())
                PhotonNetwork.Destroy(pig.gameObject);
            ShowMessage(Lang.ForPig(def, "msg.went_home"));
        }
    }

    /// <summary>The management message while someone's missing the mod, or "" when there isn't one.</summary>
    public static string MissingModWarning()
    {
        var missing = PigNetwork.PlayersWithoutMod();
        return missing.Count > 0 ? Lang.Get("menu.missing_mod", ("names", string.Join(", ", missing))) : "";
    }

    private void Awake()
    {
        // The handler is static-bound, so each Awake adds another; clearing twice is harmless.
        Instance = this;
        // A new run (the Airport) forgets how much everyone trusts everyone.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, _) => { if (scene.name == "Airport") s_trust.Clear(); };
    }

    private void Update()
    {
        // Runs every frame so other players keep seeing this player as having the mod.
        PigNetwork.AnnounceLocalPlayer();
        RefreshSummonKey();
        if (SummonKeyPressed()) PigMenuWindow.Toggle();

        // Unscaled time keeps checks and retries running while the game is paused.
        if (Time.unscaledTime >= _nextModCheck)
        {
            _nextModCheck = Time.unscaledTime + ModCheckInterval;
            CheckEveryoneHasMod();
        }
        if (s_wanted.Count > 0 && !_pausedForUnmoddedPlayers && Time.unscaledTime >= _nextSpawnAttempt)
        {
            _nextSpawnAttempt = Time.unscaledTime + SpawnRetryDelay;
            if (CanSpawnNow()) SpawnMissingPigs();
        }
        PigSocial.Tick(Time.deltaTime);
    }

    private void CheckEveryoneHasMod()
    {
        // With nothing wanted there are no pigs to pull back, so the pause flag is left as is.
        if (s_wanted.Count == 0) return; // nothing to keep deciding about
        var withoutMod = PigNetwork.PlayersWithoutMod();
        if (withoutMod.Count > 0 && !_pausedForUnmoddedPlayers)
        {
            // The flag makes the despawn and message happen once per stretch, not every 2 s.
            _pausedForUnmoddedPlayers = true;
            foreach (var pig in MyPigs().ToList())        // back down until everyone can have a mod
                PhotonNetwork.Destroy(pig.gameObject);
            ShowMessage(Lang.Get("menu.missing_mod", ("names", string.Join(", ", withoutMod))));
        }
        else if (withoutMod.Count == 0 && _pausedForUnmoddedPlayers)
        {
            // Clearing the flag lets the spawn loop bring the wanted pigs back.
            _pausedForUnmoddedPlayers = false;
        }
    }

    private static bool CanSpawnNow()
    {
        var localCharacter = Character.localCharacter;
        // Requires standing on ground for over a second and a live room with the message queue
        // running, so pigs never appear mid-fall or during loading.
        return localCharacter != null
               && !localCharacter.data.dead
               && localCharacter.data.isGrounded
               && localCharacter.data.groundedFor > 1f
               && PhotonNetwork.InRoom
               && PhotonNetwork.IsMessageQueueRunning
               && !string.IsNullOrEmpty(PigNetwork.PrefabId);
    }

    private static void SpawnMissingPigs()
    {
        var localCharacter = Character.localCharacter;
        // A near-zero look direction falls back to the body's facing before normalising.
        var look = localCharacter.data.lookDirection_Flat.sqrMagnitude > 0.01f
            ? localCharacter.data.lookDirection_Flat
            : localCharacter.transform.forward;
        look.y = 0;
        look.Normalize();
        var side = Vector3.Cross(Vector3.up, look);
        var seat = 0;
        foreach (var def in PigDefinitions.All)
        {
            // Seat counts all definitions, not just wanted ones, so each pig keeps its side: Frida
            // left, Gerda right.
            seat++;
            if (!s_wanted.Contains(def.Id) || MyPigs().Any(p => p.Def == def)) continue;
            // One on either side of you - neither climbs into the other's spot.
            var side_offset = seat % 2 == 0 ? 0.6f : -0.6f;
            var pos = localCharacter.data.groundPos + look * 2f + side * side_offset;
            var rot = Quaternion.LookRotation(-look); // facing you
            // Id and size travel as instantiation data so every client builds the same pig.
            PhotonNetwork.Instantiate(PigNetwork.PrefabId, pos, rot, 0, new object[] { def.Id, Plugin.PigSize.Value });
            ShowMessage(Lang.ForPig(def, "msg.arrived"));
        }
    }

    /// <summary>My own pigs - the ones this machine owns.</summary>
    public static IEnumerable<GuineaPig> MyPigs()
        => GuineaPig.All.Where(p => p != null && p.photonView.IsMine);

    private void RefreshSummonKey()
    {
        var keyName = Plugin.SummonKey.Value;
        // Only reparses when the setting text changes.
        if (keyName == _parsedKeyName) return;
        _parsedKeyName = keyName;
        // Case-insensitive, trimmed; None and unknown names fall back to G.
        if (Enum.TryParse<Key>(keyName.Trim(), true, out var key) && key != Key.None)
        {
            _summonKey = key;
            return;
        }
        _summonKey = Key.G;
        Plugin.Log.LogWarning($"Unknown SummonKey '{keyName}', using G.");
    }

    private bool SummonKeyPressed()
    {
        var keyboard = Keyboard.current;
        if (keyboard == null || !keyboard[_summonKey].wasPressedThisFrame) return false;
        // No character means no menu, even mid-load.
        if (Character.localCharacter == null) return false;
        // While the menu is up the key always gets through, so it can close it again.
        if (PigMenuWindow.Instance != null && PigMenuWindow.Instance.isOpen) return true;
        if (PettingWindow.IsActive) return false; // not while petting
        // Only while you could actually open a menu - not over The Pause menu, a terminal, your
        // map, a bag screen, or any other game window (all of which unlock the cursor).
        return Cursor.lockState == CursorLockMode.Locked
               && (GUIManager.instance == null || !GUIManager.instance.windowBlockingInput);
    }

    private static PlayerConnectionLog? s_messageLog;

    public static void ShowMessage(string text)
    {
        Plugin.Log.LogInfo(text);
        // Looked up once and cached; a destroyed log compares as null under Unity's == and is
        // found again.
        if (s_messageLog == null) s_messageLog = FindAnyObjectByType<PlayerConnectionLog>();
        if (s_messageLog != null) s_messageLog.AddMessage($"<color=#F2C46D>{text}</color>");
    }
}
