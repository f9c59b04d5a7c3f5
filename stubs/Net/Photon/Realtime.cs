// Stand-in for Photon's Photon.Realtime (Player, Room, LoadBalancingClient, event options); the networking library cannot be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2,
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public ReceiverGroup Receivers;

        public int[] TargetActors;
    }

    public class Player
    {
        internal Player(string nickName, int actorNumber, bool isLocal)
        {
            NickName = nickName;
            ActorNumber = actorNumber;
            IsLocal = isLocal;
            UserId = "user-" + actorNumber;
        }

        protected internal Room RoomReference { get; set; }

        public int ActorNumber { get; }

        public string NickName { get; set; }

        public string UserId { get; internal set; }

        public bool IsLocal { get; }

        public bool IsInactive { get; internal set; }

        public bool IsMasterClient => RoomReference != null && RoomReference.MasterClientId == ActorNumber;

        public Hashtable CustomProperties { get; set; } = new Hashtable();

        // Applied at once (one machine); a null value removes the key. expectedProperties must all match, else nothing changes.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0)
            {
                return false;
            }
            if (expectedProperties != null && expectedProperties.Any(kv => !Equals(CustomProperties[kv.Key], kv.Value)))
            {
                return false;
            }
            foreach (KeyValuePair<object, object> kv in propertiesToSet)
            {
                if (kv.Value == null)
                {
                    CustomProperties.Remove(kv.Key);
                }
                else
                {
                    CustomProperties[kv.Key] = kv.Value;
                }
            }
            return true;
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        internal Room(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public int MasterClientId { get; internal set; }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        public int PlayerCount => Players.Count;

        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player player) ? player : null;

        internal void Add(Player player)
        {
            player.RoomReference = this;
            Players[player.ActorNumber] = player;
        }

        public override string ToString() => $"Room: '{Name}' {PlayerCount} players";
    }

    // The one client on this machine: its player, its room and its event.
    public class LoadBalancingClient
    {
        /// <summary>
        /// The client here starts already in a room of one, with its own player as master client,
        /// whereas Photon's client starts disconnected and has no current room until it joins one.
        /// </summary>
        public LoadBalancingClient()
        {
            LocalPlayer = new Player("Player", 1, true);
            CurrentRoom = new Room("OfflineRoom") { MasterClientId = 1 };
            CurrentRoom.Add(LocalPlayer);
        }

        public Player LocalPlayer { get; }

        public Room CurrentRoom { get; }

        public event Action<EventData> EventReceived;

        internal void DeliverEvent(EventData data) => EventReceived?.Invoke(data);
    }
}
