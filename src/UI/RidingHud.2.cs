/*
 * Shows a bottom-left strip of portrait icons, one per pig definition that has a pig from
 * PigSummoner.MyPigs in the InBackpack state. Start builds a non-interactive canvas with a
 * horizontal row, and each LateUpdate then shows or hides the icons, bobs the visible ones, and
 * fades the whole strip. Icons are created lazily by GetIcon, cached by definition Id, and start
 * hidden. The strip fades out when nothing is riding, when there is no local character, or when a
 * window is blocking input.
 */
using System.Collections.Generic;
using GuineaPigsAndTreats.Pigs;
using UnityEngine;
using UnityEngine.UI;

namespace GuineaPigsAndTreats.UI
{
    /// <summary>Bottom-left icons for pigs curled up in the backpack.</summary>
    internal sealed class RidingHud : MonoBehaviour
    {
        private RectTransform _row;
        /// <summary>
        /// The group's alpha fades the whole HUD. Raycasts are never blocked, so the HUD cannot
        /// catch clicks.
        /// </summary>
        private CanvasGroup _group;
        private const float IconSize = 62f;

        // One portrait per pig that can ride. Built lazily.
        private readonly Dictionary<byte, RectTransform> _icons = new();

        private void Start()
        {
            Canvas canvas = UiKit.CreateCanvas("GuineaPigRidingHud", sortingOrder: 400);
            // worldPositionStays false keeps the canvas's local settings, and parenting it here
            // ties the canvas's lifetime to this object.
            canvas.transform.SetParent(transform, false);
            _group = canvas.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            _group.interactable = false;

            _row = UiKit.Rect(canvas.transform, "Row");
            _row.anchorMin = _row.anchorMax = new Vector2(0f, 0f);
            _row.pivot = new Vector2(0f, 0f);
            // Anchored at the bottom-left corner, offset 720 to the right and 42 up.
            _row.anchoredPosition = new Vector2(720f, 42f);
            HorizontalLayoutGroup layout = _row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            // The layout does not size the icons, so each holder keeps its 62x62 sizeDelta; the
            // fitter then widens the row to fit the icons that are active.
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            _row.gameObject.AddComponent<ContentSizeFitter>().horizontalFit =
                ContentSizeFitter.FitMode.PreferredSize;
        }

        private void LateUpdate()
        {
            // Does nothing until Start has built the row.
            if (_row == null)
            {
                return;
            }

            bool anyRiding = false;
            float t = Time.time;

            // Fixed definition order so pig 1 is always leftmost.
            int slot = 0;
            foreach (PigDefinition def in PigDefinitions.All)
            {
                bool show = false;
                // Scans every pig for each definition; the icon shows if at least one of them
                // matches and is in the backpack.
                foreach (GuineaPig pig in PigSummoner.MyPigs())
                {
                    if (pig.Def == def && pig.State == PigState.InBackpack)
                    {
                        show = true;
                    }
                }

                // GetIcon runs even for hidden pigs, so every definition gets its icon on the
                // first frame.
                RectTransform icon = GetIcon(def);
                if (icon == null)
                {
                    continue;
                }

                // SetActive is only called when the state actually changes.
                if (icon.gameObject.activeSelf != show)
                {
                    icon.gameObject.SetActive(show);
                }

                if (show)
                {
                    anyRiding = true;
                    // A slow, staggered head bob so they read as alive rather than pasted on.
                    float bob = Mathf.Abs(Mathf.Sin(t * 3f + slot * 1.3f)) * 4f;
                    // Only the child portrait moves, so the holder's layout slot stays put. At t =
                    // 0, slot 0 sits at 0 and slot 1 at |sin 1.3| * 4 ≈ 3.9. Each bob ranges from
                    // 0 to 4 units with a period of about 1.05 seconds.
                    icon.GetChild(0).localPosition = new Vector3(0f, bob, 0f);
                }

                // slot advances for hidden definitions too, so each pig's bob phase depends only
                // on its place in the definition order.
                slot++;
            }

            // Hidden while a window blocks input.
            bool ui = GUIManager.instance != null && GUIManager.instance.windowBlockingInput;
            bool visible = anyRiding && Character.localCharacter != null && !ui;
            // Alpha moves 4 units per second toward 0.95 or 0, so a full fade takes about 0.24
            // seconds.
            _group.alpha = Mathf.MoveTowards(_group.alpha, visible ? 0.95f : 0f, Time.deltaTime * 4f);
        }

        /// <summary>Create this pig's portrait icon the first time it is needed.</summary>
        private RectTransform GetIcon(PigDefinition def)
        {
            // Cache hit: icons are built only once per definition Id.
            if (_icons.TryGetValue(def.Id, out RectTransform icon))
            {
                return icon;
            }

            Texture2D portrait = PigAssets.Portrait(def);
            RectTransform holder = UiKit.Rect(_row, "Riding_" + def.Key);
            holder.sizeDelta = new Vector2(IconSize, IconSize);

            // Drawn square.
            RectTransform portraitHolder = UiKit.Rect(holder, "Portrait");
            portraitHolder.sizeDelta = new Vector2(IconSize, IconSize);

            if (portrait != null)
            {
                RawImage image = portraitHolder.gameObject.AddComponent<RawImage>();
                image.texture = portrait;
                image.raycastTarget = false;
            }
            else
            {
                Image fallback = portraitHolder.gameObject.AddComponent<Image>();
                fallback.sprite = UiKit.RoundedSprite;
                fallback.color = def.Patch;
                fallback.raycastTarget = false;
            }
            // Created hidden; LateUpdate activates the icon only while that pig is in the
            // backpack.
            holder.gameObject.SetActive(false);

            _icons[def.Id] = holder;
            return holder;
        }
    }
}
