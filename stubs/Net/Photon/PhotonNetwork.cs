// Stand-in for Photon PUN 2's Photon.Pun.PhotonNetwork (one room on this machine, local player is master) and DefaultPool; the networking library cannot be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    // Prefabs by id; PhotonNetwork.Instantiate clones from here.
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        // The clone comes back inactive; PhotonNetwork sets its views up and then activates it.
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject res) || res == null)
            {
                // Falls back to the game's item database where PUN's DefaultPool calls
                // Resources.Load, and the prefab found is not added to ResourceCache, which PUN
                // does.
                res = GameItemPrefab(prefabId);
            }
            if (res == null)
            {
                Debug.LogError($"DefaultPool failed to load \"{prefabId}\". Make sure it is registered.");
                return null;
            }
            bool wasActive = res.activeSelf;
            if (wasActive)
            {
                res.SetActive(false);
            }
            GameObject instance = UnityEngine.Object.Instantiate(res, position, rotation);
            if (wasActive)
            {
                res.SetActive(true);
            }
            return instance;
        }

        public void Destroy(GameObject gameObject)
        {
            UnityEngine.Object.Destroy(gameObject);
        }

        // The game keeps its item prefabs as "0_Items/<name>"; they are the prefabs of its item database.
        private static GameObject GameItemPrefab(string prefabId)
        {
            const string ItemFolder = "0_Items/";
            ItemDatabase database = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
            if (!prefabId.StartsWith(ItemFolder, StringComparison.Ordinal) || database == null)
            {
                return null;
            }
            string name = prefabId.Substring(ItemFolder.Length);
            Item item = database.itemLookup.Values.FirstOrDefault(i => i != null && i.name == name);
            return item != null ? item.gameObject : null;
        }
    }

    public static class PhotonNetwork
    {
        // Player view ids are actor * 1000 + n, room (scene) views count from 1, as PUN numbers them.
        public const int MAX_VIEW_IDS = 1000;

        private static readonly Dictionary<int, PhotonView> s_views = new Dictionary<int, PhotonView>();
        private static readonly Dictionary<int, int> s_lastViewNumber = new Dictionary<int, int>();
        private static int s_nextActorNumber = 2;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        public static bool InRoom => CurrentRoom != null;

        // False by default: the room acts as an online room that happens to have nobody else in it.
        public static bool OfflineMode { get; set; }

        /// <summary>
        /// A plain flag in this stub: RaiseEvent and RPCs deliver whatever its value, unlike PUN,
        /// which holds incoming messages while it is false.
        /// </summary>
        public static bool IsMessageQueueRunning { get; set; } = true;

        public static Player LocalPlayer => NetworkingClient.LocalPlayer;

        public static Room CurrentRoom => NetworkingClient.CurrentRoom;

        public static bool IsMasterClient => LocalPlayer.IsMasterClient;

        public static Player[] PlayerList => CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        // Server time follows the game clock here: milliseconds of Time.time.
        public static int ServerTimestamp => (int)(UnityEngine.Time.time * 1000d);

        public static double Time => (uint)ServerTimestamp / 1000d;

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // The group argument is ignored in this stub, unlike PUN, which puts the new object's
            // views into that interest group.
            return NetworkInstantiate(prefabName, position, rotation, data, LocalPlayer.ActorNumber);
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient)
            {
                Debug.LogError("Only the master client can instantiate room objects.");
                return null;
            }
            return NetworkInstantiate(prefabName, position, rotation, data, 0);
        }

        // The game's own addition: a room-owned item from its item prefabs ("0_Items/<name>").
        public static GameObject InstantiateItemRoom(string itemName, Vector3 position, Quaternion rotation, bool isSceneItem = false)
        {
            return InstantiateRoomObject("0_Items/" + itemName, position, rotation);
        }

        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null)
            {
                return;
            }
            // There is no ownership check and nothing goes to other clients here, unlike PUN,
            // which will not destroy an object this client does not control.
            foreach (PhotonView view in targetGo.GetComponentsInChildren<PhotonView>(true))
            {
                UnregisterView(view);
            }
            PrefabPool.Destroy(targetGo);
        }

        // Others reach nobody (no other machine); All, MasterClient and target lists holding the local actor reach this client.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // Event codes are not checked here, unlike PUN, which refuses codes of 200 and up with
            // a warning; outside a room this stub returns false silently, where PUN also warns.
            if (!InRoom)
            {
                return false;
            }
            RaiseEventOptions options = raiseEventOptions ?? RaiseEventOptions.Default;
            bool here = options.TargetActors != null
                ? options.TargetActors.Contains(LocalPlayer.ActorNumber)
                : options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (here)
            {
                NetworkingClient.DeliverEvent(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            }
            return true;
        }

        // --- host API: other players in the room ---

        public static Player AddPlayer(string nickName, Hashtable props = null)
        {
            var player = new Player(nickName, s_nextActorNumber++, false);
            if (props != null)
            {
                foreach (KeyValuePair<object, object> kv in props)
                {
                    player.CustomProperties[kv.Key] = kv.Value;
                }
            }
            CurrentRoom.Add(player);
            return player;
        }

        public static void RemovePlayer(Player player)
        {
            if (player == null || player.IsLocal)
            {
                throw new ArgumentException("Only another player can leave the room", nameof(player));
            }
            if (CurrentRoom.GetPlayer(player.ActorNumber) != player)
            {
                return;
            }
            CurrentRoom.Players.Remove(player.ActorNumber);
        }

        // Back to only the local player with empty properties (for tests); views of destroyed objects are forgotten.
        public static void ResetRoom()
        {
            foreach (Player other in PlayerListOthers)
            {
                CurrentRoom.Players.Remove(other.ActorNumber);
            }
            LocalPlayer.CustomProperties.Clear();
            s_nextActorNumber = 2;
            OfflineMode = false;
            IsMessageQueueRunning = true;
            foreach (int id in s_views.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList())
            {
                s_views.Remove(id);
            }
            if (s_views.Count == 0)
            {
                s_lastViewNumber.Clear();
            }
        }

        // --- views ---

        private static GameObject NetworkInstantiate(string prefabName, Vector3 position, Quaternion rotation, object[] data, int ownerActorNr)
        {
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null)
            {
                return null;
            }
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            foreach (PhotonView view in views)
            {
                view.ViewID = AllocateViewID(ownerActorNr);
                view.TransferOwnership(CurrentRoom.GetPlayer(ownerActorNr));
                view.InstantiationData = data;
            }
            go.SetActive(true);
            var info = new PhotonMessageInfo(LocalPlayer, ServerTimestamp, views.Length > 0 ? views[0] : null);
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is IPunInstantiateMagicCallback callback && behaviour != null)
                {
                    callback.OnPhotonInstantiate(info);
                }
            }
            return go;
        }

        public static int AllocateViewID(int ownerId)
        {
            int number = s_lastViewNumber.TryGetValue(ownerId, out int last) ? last : 0;
            int id;
            do
            {
                // Numbers keep rising past MAX_VIEW_IDS - 1 with no wrap and no exception, unlike
                // PUN, which wraps within 1 to 999 and throws once every id of that owner is
                // taken; here number 1000 for owner 1 gives id 2000.
                number++;
                id = ownerId * MAX_VIEW_IDS + number;
            }
            while (FindLiveView(id) != null);
            s_lastViewNumber[ownerId] = number;
            return id;
        }

        internal static PhotonView FindLiveView(int viewId)
        {
            if (viewId == 0 || !s_views.TryGetValue(viewId, out PhotonView view))
            {
                return null;
            }
            if (view == null)
            {
                s_views.Remove(viewId);
                return null;
            }
            return view;
        }

        internal static void RegisterView(PhotonView view)
        {
            if (view.ViewID != 0)
            {
                s_views[view.ViewID] = view;
            }
        }

        internal static void UnregisterView(PhotonView view)
        {
            if (view.ViewID != 0 && s_views.TryGetValue(view.ViewID, out PhotonView registered) && ReferenceEquals(registered, view))
            {
                s_views.Remove(view.ViewID);
            }
        }
    }
}
