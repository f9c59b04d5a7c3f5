/*
 * Shows a basket model at a character's backpack seat only on frames where Request was called for
 * that character. Request builds one rig per owner, keyed by the owner's instance ID, and records
 * the seat, the size and the current frame. LateUpdate on the single live instance compares that
 * frame with the current one to show or hide each basket and to place it.
 */
using System.Collections.Generic;
using GuineaPigsAndTreats.Models;
using GuineaPigsAndTreats.Pigs;
using UnityEngine;

namespace GuineaPigsAndTreats.Riding
{
    [DefaultExecutionOrder(31005)]
    internal sealed class CarrierBaskets : MonoBehaviour
    {
        private static CarrierBaskets s_instance;
        private static readonly Dictionary<int, Basket> s_baskets = new();
        /// <summary>
        /// Set when the rig cannot be built. After that, every Request returns early and no further
        /// creation is tried.
        /// </summary>
        private static bool s_missingModel;

        private void Awake() => s_instance = this;

        public static void Request(Character owner, in BackpackSeat seat, float size)
        {
            if (s_instance == null || s_missingModel || owner == null) return;
            int key = owner.GetInstanceID();
            // An entry whose Root has been destroyed is rebuilt here rather than reused.
            if (!s_baskets.TryGetValue(key, out Basket basket) || basket.Root == null)
            {
                GameObject root = new GameObject("CarrierBasket_" + owner.characterName);
                PigRig rig = PigRig.Create(root.transform, "Carrier", PigAssets.PropFolder("Carrier"));
                if (rig == null)
                {
                    s_missingModel = true;
                    Destroy(root);
                    return;
                }
                basket = new Basket { Root = root };
                s_baskets[key] = basket;
            }
            // Callers must repeat this every frame. A frame without a call hides the basket in
            // LateUpdate.
            basket.RequestedFrame = Time.frameCount;
            basket.Seat = seat;
            basket.Size = size;
        }

        private void LateUpdate()
        {
            List<int> remove = null;
            foreach (var item in s_baskets)
            {
                Basket basket = item.Value;
                if (basket.Root == null)
                {
                    (remove ??= new List<int>()).Add(item.Key);
                    continue;
                }
                bool visible = basket.RequestedFrame == Time.frameCount;
                // SetActive is called only when the state actually changes.
                if (basket.Root.activeSelf != visible) basket.Root.SetActive(visible);
                if (!visible) continue;
                BackpackSeat seat = basket.Seat;
                Transform baskTransform = basket.Root.transform;
                // The basket's bottom goes at the seat bottom, its forward faces along seat.Back
                // and its up follows seat.Up.
                baskTransform.SetPositionAndRotation(seat.BasketBottom, Quaternion.LookRotation(seat.Back, seat.Up));
                baskTransform.localScale = Vector3.one * basket.Size;
            }
            if (remove != null)
                foreach (int key in remove) s_baskets.Remove(key);
        }

        private sealed class Basket
        {
            public GameObject Root;
            public BackpackSeat Seat;
            public int RequestedFrame = -1;
            public float Size = 1f;
        }
    }
}
