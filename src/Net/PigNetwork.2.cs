using PEAKLib.Core;
using Photon.Pun;
using UnityEngine;

namespace GuineaPigsAndTreats.Net;

/// <summary>
/// Lets pigs carry their state over the game's own Photon connection. Nothing here talks to a
/// server of our own, and every message still travels through PEAK's connection.
/// </summary>
internal static class PigNetwork
{
    /// <summary>The name the prefab is known by everywhere. Set once it has been registered.</summary>
    public static string PrefabId { get; private set; } = "";

    /// <summary>What each player's custom properties say their version of the mod is.</summary>
    private const string ModPropertyKey = "GuineaPigsAndTreats";

    /// <summary>
    /// Actor number to the moment that player was first seen without a matching version, used for
    /// the join grace period. Entries are never removed here.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, float> s_firstSeen = new();

    /// <summary>How long to believe that someone just hasn't finished joining yet.</summary>
    private const float JoinGraceSeconds = 8f;

    /// <summary>
    /// Tell PEAKLib which thing to use to make a pig. Has to happen before any pig can
    /// exist, so while the game is still coming up.
    /// </summary>
    public static void RegisterPrefab()
    {
        var prefab = new GameObject("GuineaPig");
        // Kept inactive so the template itself never runs its components; PEAKLib instantiates
        // from it.
        prefab.SetActive(false);
        Object.DontDestroyOnLoad(prefab);
        // Hidden and not saved, so the template never shows in the scene and survives scene loads
        // alongside DontDestroyOnLoad.
        prefab.hideFlags = HideFlags.HideAndDontSave;

        var photonView = prefab.AddComponent<PhotonView>();
        // Fixed ownership: a pig stays with whoever created it and no other client can take it
        // over.
        photonView.OwnershipTransfer = OwnershipOption.Fixed;
        // Observed components are only sent when their data changes, and unreliably, so a lost
        // update is simply replaced by the next one.
        photonView.Synchronization = ViewSynchronization.UnreliableOnChange;
        photonView.observableSearch = PhotonView.ObservableSearch.AutoFindAll;

        prefab.AddComponent<Pigs.GuineaPig>();

        var trigger = prefab.AddComponent<CapsuleCollider>();
        trigger.isTrigger = true;
        // Direction 2 lays the capsule along the local Z axis, nose to tail.
        trigger.direction = 2;
        trigger.radius = 0.11f;
        trigger.height = 0.36f;
        trigger.center = new Vector3(0f, 0.1f, 0f);

        NetworkPrefabManager.RegisterNetworkPrefab(Plugin.Mod, prefab);
        // Set only after registration, so an empty PrefabId means the prefab is not available yet.
        PrefabId = prefab.name;
        Plugin.Log.LogInfo($"Registered network prefab {PrefabId}");
    }

    /// <summary>
    /// Put our version on the player ourselves, so everyone else can see whether we have
    /// the mod. Writes once per room - properties outlive the loads and the run changes.
    /// </summary>
    public static void AnnounceLocalPlayer()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
        // Skips the write if our key is already there, which keeps it to one property update per
        // room.
        if (PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(ModPropertyKey)) return;
        PhotonNetwork.LocalPlayer.SetCustomProperties(
            new ExitGames.Client.Photon.Hashtable { { ModPropertyKey, Plugin.Version } });
    }

    /// <summary>
    /// Whether every player in the room claims the same version of the mod we have.
    /// </summary>
    public static bool EveryoneHasSameMod()
    {
        // Outside a room there is nobody to disagree with, so this counts as a match.
        if (!PhotonNetwork.InRoom) return true;
        foreach (var player in PhotonNetwork.PlayerList)
        {
            if (player.IsLocal) continue;
            if (!HasSameMod(player)) return false;
        }
        return true;
    }

    private static bool HasSameMod(Photon.Realtime.Player player)
    {
        // A player with no property at all counts as not having the mod, and so does one with any
        // other version.
        return player.CustomProperties.TryGetValue(ModPropertyKey, out var version)
               && Equals(version, Plugin.Version);
    }

    /// <summary>
    /// Who in the room we can't actually see carrying the mod right now -
    /// which means not carrying it, *or* just being someone who joined a second or
    /// two ago and whose properties haven't turned up yet. So a player who's only
    /// just appeared is left alone for a grace period first.
    /// </summary>
    public static System.Collections.Generic.List<string> PlayersWithoutMod()
    {
        var result = new System.Collections.Generic.List<string>();
        if (!PhotonNetwork.InRoom) return result;
        foreach (var player in PhotonNetwork.PlayerList)
        {
            if (player.IsLocal) continue;
            if (HasSameMod(player)) continue;

            // The first time a player is missing the mod, only the time is recorded; they are not
            // reported on this call.
            if (!s_firstSeen.TryGetValue(player.ActorNumber, out float firstSeen))
            {
                s_firstSeen[player.ActorNumber] = Time.realtimeSinceStartup;
                continue;
            }
            // Example: first seen at 100.0 s, so they are reported from 108.0 s onwards if their
            // properties still have not turned up.
            if (Time.realtimeSinceStartup - firstSeen < JoinGraceSeconds) continue;

            // Falls back to "#" plus the actor number, such as "#3", when the player has no
            // nickname.
            result.Add(string.IsNullOrEmpty(player.NickName)
                ? $"#{player.ActorNumber}"
                : player.NickName);
        }
        return result;
    }
}
