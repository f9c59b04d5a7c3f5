using System.Collections.Generic;
using System.Linq;
using GuineaPigsAndTreats.Pigs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GuineaPigsAndTreats.UI
{
    /// <summary>
    /// A strip of the pigs riding in her backpack, growing and shrinking as pigs climb out and back in.
    /// </summary>
    internal sealed class RidingHud : MonoBehaviour
    {
        /// <summary>
        /// Keyed by pig Key. Tiles are never removed, only hidden, and are reused when the pig
        /// rides again.
        /// </summary>
        private readonly Dictionary<string, Icon> _icons = new();
        private RectTransform? _row;
        private CanvasGroup? _group;

        private const float IconSize = 62f;

        private void Start()
        {
            var canvas = UiKit.CreateCanvas("GuineaPigRidingHud", 400);
            canvas.transform.SetParent(transform, worldPositionStays: false);
            _group = canvas.gameObject.AddComponent<CanvasGroup>();
            // The strip never takes clicks or focus, so it does not get in the way of the game
            // beneath it.
            _group.blocksRaycasts = false;
            _group.interactable = false;

            // Bottom-left, to the right of the weight and stamina bars: the same corner the eye
            // already goes to, so the pigs need no separate instrument.
            _row = UiKit.Rect(canvas.transform, "Row");
            _row.anchorMin = _row.anchorMax = new Vector2(0f, 0f);
            _row.pivot = new Vector2(0f, 0f);
            _row.anchoredPosition = new Vector2(720f, 42f);
            var layout = _row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            // The layout leaves child sizes alone, so each tile keeps its 62 by 62 sizeDelta.
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            var fit = _row.gameObject.AddComponent<ContentSizeFitter>();
            // Only the width follows the contents: the row widens and narrows with the tiles that
            // are active.
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        private void LateUpdate()
        {
            if (_row == null) return;
            bool any = false;
            float now = Time.time;
            int index = 0;

            var mine = PigSummoner.MyPigs().ToList();
            foreach (var pair in _icons)
            {
                // Tiles for pigs that are no longer among MyPigs are hidden.
                if (!mine.Any(p => p.Def.Key == pair.Key) && pair.Value.Tile.gameObject.activeSelf)
                    pair.Value.Tile.gameObject.SetActive(false);
            }
            foreach (var pig in mine)
            {
                bool riding = pig.State == PigState.InBackpack;
                var icon = GetIcon(pig.Def);
                // A tile is active only while its pig is in the backpack.
                if (icon.Tile.gameObject.activeSelf != riding) icon.Tile.gameObject.SetActive(riding);
                if (riding)
                {
                    any = true;
                    // Leaning and bobbing with her: each a little out of phase, so two
                    // never move as one thing. The portrait moves inside the tile rather than
                    // the tile under the whole strip's layout.
                    float bob = Mathf.Abs(Mathf.Sin(now * 3f + index * 1.3f)) * 4f;
                    // Child 0 is the "Portrait" rect that GetIcon creates inside the tile.
                    var portrait = icon.Tile.GetChild(0);
                    portrait.localPosition = new Vector3(0f, bob, 0f);
                }
                index++;
            }
            // Hidden behind menus.
            bool covered = GUIManager.instance != null && GUIManager.instance.windowBlockingInput;
            bool shown = any && Character.localCharacter != null && !covered;
            // Fades at 4 alpha per second, so going from hidden to 0.95 takes about 0.24 s.
            _group!.alpha = Mathf.MoveTowards(_group.alpha, shown ? 0.95f : 0f, Time.deltaTime * 4f);
        }

        private Icon GetIcon(PigDefinition def)
        {
            if (_icons.TryGetValue(def.Key, out var icon))
            {
                // A custom pig's portrait may not have rendered yet: pick it up once it has.
                // Bundled pigs never change, so asking again is waste.
                if (!icon.HasPortrait && def.IsCustom)
                {
                    var custom = PigStudio.Portrait(def);
                    if (custom is not null)
                    {
                        icon.Picture!.texture = custom;
                        icon.Picture.enabled = true;
                        icon.HasPortrait = true;
                    }
                }
                return icon;
            }
            // The tile is what is shown and hidden; the portrait inside it is what bobs.
            var tile = UiKit.Rect(_row!, "Riding_" + def.Key);
            tile.sizeDelta = new Vector2(IconSize, IconSize);
            var slot = UiKit.Rect(tile, "Portrait");
            slot.sizeDelta = new Vector2(IconSize, IconSize);
            var image = def.IsCustom ? PigStudio.Portrait(def) : PigAssets.Portrait(def);
            var picture = UiKit.Portrait(slot, image, PigStudio.BadgeColour(def));
            // Starts hidden. The caller activates it the same frame if the pig is riding.
            tile.gameObject.SetActive(false);
            icon = new Icon { Tile = tile, Picture = picture, HasPortrait = image != null };
            _icons[def.Key] = icon;
            return icon;
        }

        private sealed class Icon
        {
            public RectTransform Tile = null!;
            public RawImage? Picture;
            /// <summary>Whether Picture holds an image yet.</summary>
            public bool HasPortrait;
        }
    }
}
