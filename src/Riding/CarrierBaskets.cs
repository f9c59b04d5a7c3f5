/*
 * Shows one carrier basket model per character for as long as something asks for it every frame.
 * Request builds the basket on first use and records seat, size and frame number; LateUpdate shows
 * a basket only if its request came in that same frame, places it at the seat and destroys baskets
 * whose owner or object is gone. All state is static and needs an instance to have run Awake.
 */
using UnityEngine;
using Zorro.Core;
using System.Collections.Generic;
using GuineaPigsAndTreats.Models;

namespace GuineaPigsAndTreats.Riding;

[DefaultExecutionOrder(31005)]
internal sealed class CarrierBaskets : MonoBehaviour
{
    private static CarrierBaskets s_instance;
    /// <summary>
    /// Once the model fails to load, every later request is ignored.
    /// </summary>
    private static bool s_missingModel;
    private static readonly Dictionary<int, Basket> s_baskets = new();

    private void Awake()
    {
        s_instance = this;
    }

    public static void Request(Character owner, in BackpackSeat seat, float size)
    {
        if (s_instance == null || s_missingModel || owner == null)
            return;
        int id = owner.GetInstanceID();
        // A basket whose object was destroyed elsewhere is rebuilt under the same key.
        if (!s_baskets.TryGetValue(id, out Basket basket) || basket.Root == null)
        {
            GameObject root = new($"CarrierBasket_{owner.characterName}");
            PigRig rig = PigRig.Create(root.transform, "Carrier", Pigs.PigAssets.PropFolder("Carrier"), false);
            if (rig == null)
            {
                s_missingModel = true;
                Destroy(root);
                return;
            }
            basket = new Basket() { Root = root, Owner = owner };
            s_baskets[id] = basket;
        }
        // A basket stays visible only while requests keep arriving; a request made after this
        // LateUpdate has run never matches the frame it is checked in.
        basket.RequestedFrame = Time.frameCount;
        basket.Seat = seat;
        basket.Size = size;
    }

    private void LateUpdate()
    {
        List<int> dead = null;
        foreach (var entry in s_baskets)
        {
            Basket basket = entry.Value;
            // Collected and removed after the loop, since the dictionary can't change while it is
            // being enumerated. A departed owner's basket goes with it.
            if (basket.Root == null || basket.Owner == null)
            {
                if (basket.Root != null) Destroy(basket.Root);
                dead ??= new List<int>();
                dead.Add(entry.Key);
                continue;
            }
            bool active = basket.RequestedFrame == Time.frameCount;
            if (basket.Root.activeSelf != active)
                basket.Root.SetActive(active);
            if (!active)
                continue;
            BackpackSeat seat = basket.Seat;
            Transform t = basket.Root.transform;
            // Local forward points back from the owner and local up follows the torso.
            t.SetPositionAndRotation(seat.BasketBottom, Quaternion.LookRotation(seat.Back, seat.Up));
            t.localScale = Vector3.one * basket.Size;
        }
        if (dead != null)
        {
            foreach (int id in dead)
                s_baskets.Remove(id);
        }
    }

    private sealed class Basket
    {
        public GameObject Root;
        public Character Owner;
        public BackpackSeat Seat;
        public int RequestedFrame = -1;
        public float Size = 1f;
    }
}
