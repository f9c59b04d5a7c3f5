using System.Collections.Generic;
using GuineaPigsAndTreats.Pigs;
using Photon.Pun;
using PEAKLib.Core;
using Photon.Realtime;
using UnityEngine;

namespace GuineaPigsAndTreats.Net;

/// <summary>
/// Registers the networked prefab and handles the mod-match check.
/// If everyone already in the room does not have the same mod version,
/// new pigs stay out of that room until someone leaves or everyone matches.
/// </summary>
internal static class PigNetwork
{
    public static string PrefabId { get; private set; } = "";

    private const string ModPropertyKey = "GuineaPigsAndTreats";
    private const float JoinGraceSeconds = 8f;

    public static void RegisterPrefab()
    {
        var prefab = new GameObject("GuineaPig");
        // Kept inactive so the template's components stay dormant. It survives scene loads without
        // showing in the hierarchy.
        prefab.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(prefab);
        prefab.hideFlags = HideFlags.HideAndDontSave;

        var view = prefab.AddComponent<PhotonView>();
        // Fixed ownership keeps each pig with the player who spawned it, which MyPigs relies on
        // through IsMine.
        view.OwnershipTransfer = OwnershipOption.Fixed;
        view.Synchronization = ViewSynchronization.UnreliableOnChange;
        view.observableSearch = PhotonView.ObservableSearch.AutoFindAll;

        // GuineaPig syncs its own position and rotation.
        prefab.AddComponent<GuineaPig>();

        // A soft trigger so it does not push people around.
        var collider = prefab.AddComponent<CapsuleCollider>();
        collider.isTrigger = true;
        // Capsule 0.36 long along Z, radius 0.11, centre raised 0.10.
        collider.direction = 2;   // Z
        collider.radius = 0.11f;
        collider.height = 0.36f;
        collider.center = new Vector3(0f, 0.10f, 0f);

        PEAKLib.Core.NetworkPrefabManager.RegisterNetworkPrefab(Plugin.Mod, prefab);
        PrefabId = prefab.name;
        Plugin.Log.LogInfo($"Registered network prefab {PrefabId}");
    }

    public static void AnnounceLocalPlayer()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
        // Set once per room. The check stops Update from resending the property every frame.
        if (PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(ModPropertyKey)) return;
        // A new room numbers its players afresh, so the earlier room's sightings don't count.
        s_firstSeen.Clear();

        PhotonNetwork.LocalPlayer.SetCustomProperties(
            new ExitGames.Client.Photon.Hashtable { { ModPropertyKey, Plugin.Version } });
    }

    public static bool EveryoneHasSameMod()
    {
        if (!PhotonNetwork.InRoom) return true;

        foreach (var player in PhotonNetwork.PlayerList)
        {
            if (player.IsLocal) continue;
            if (!HasSameMod(player)) return false;
        }
        return true;
    }

    private static bool HasSameMod(Player player) =>
        player.CustomProperties.TryGetValue(ModPropertyKey, out object value) &&
        Equals(value, Plugin.Version);

    private static readonly Dictionary<int, float> s_firstSeen = new();

    public static List<string> PlayersWithoutMod()
    {
        var missing = new List<string>();
        if (!PhotonNetwork.InRoom) return missing;

        foreach (var player in PhotonNetwork.PlayerList)
        {
            if (player.IsLocal) continue;
            if (HasSameMod(player)) continue;

            // Give players who just joined a moment to finish loading the
            // mod and announce its version, instead of flagging them at once.
            if (!s_firstSeen.TryGetValue(player.ActorNumber, out float seenAt))
            {
                s_firstSeen[player.ActorNumber] = Time.realtimeSinceStartup;
                continue;
            }
            // The first unmatched sighting starts an eight-second clock, and the player is listed
            // only after it runs out. EveryoneHasSameMod has no such grace.
            if (Time.realtimeSinceStartup - seenAt < JoinGraceSeconds) continue;

            // Players without a name show as their actor number, for example "#3".
            missing.Add(string.IsNullOrEmpty(player.NickName) ? $"#{player.ActorNumber}" : player.NickName);
        }
        return missing;
    }
}
