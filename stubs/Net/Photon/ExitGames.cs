// Stand-in for Photon's ExitGames.Client.Photon (Hashtable, EventData, SendOptions); the networking library cannot be had here.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    // Photon's Hashtable: a missing key reads as null instead of throwing.
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable()
        {
        }

        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;

        public object CustomData { get; internal set; }

        public int Sender { get; internal set; }

        public override string ToString() => $"Event {Code} from {Sender}";
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public bool Reliability;
    }
}
