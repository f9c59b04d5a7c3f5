/*
 * Builds a centred modal window with one card per pig definition, each showing a portrait, name,
 * status, traits, a collapsible bio and a call or send-home button. Toggle creates the canvas and
 * window once, then opens or closes it, and every open rebuilds the whole panel from scratch. Each
 * Card record keeps the widgets that Refresh rewrites from PigSummoner's wanted and callable
 * state. Refresh runs after every button action, after each rebuild, and every 15th frame while
 * the window is open. The language button cycles the override and rebuilds, which replaces the old
 * panel.
 */
using System.Collections.Generic;
using GuineaPigsAndTreats.Pigs;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GuineaPigsAndTreats.UI
{
    /// <summary>A menu of per-pig summon toggles.</summary>
    internal sealed class PigMenuWindow : MenuWindow
    {
        /// <summary>
        /// Assigned only by Toggle, so it stays null until the menu is first requested.
        /// </summary>
        public static PigMenuWindow Instance { get; private set; }

        private RectTransform _root;
        private RectTransform _panel;
        private TextMeshProUGUI _warning;
        private Selectable _firstButton;

        private const float CardWidth = 720f;

        /// <summary>
        /// Filled by BuildCard in PigDefinitions.All order and cleared at the start of each
        /// Rebuild; Refresh and ToggleBio walk it.
        /// </summary>
        private readonly List<Card> _cards = new();

        /// <summary>
        /// Handles to the per-pig widgets that Refresh and ToggleBio change after the card is
        /// built.
        /// </summary>
        private sealed class Card
        {
            public PigDefinition Def;
            public TextMeshProUGUI Status;
            public TextMeshProUGUI ButtonLabel;
            public Button Button;
            public RectTransform Arrow;
            public GameObject Bio;
        }

        /// <summary>Build the menu on first use, then flip between open and closed.</summary>
        public static void Toggle()
        {
            // The first call creates a canvas with sorting order 600 and attaches the window to
            // it; later calls reuse that instance.
            if (Instance == null)
            {
                Canvas canvas = UiKit.CreateCanvas("GuineaPigMenu", sortingOrder: 600);
                Instance = canvas.gameObject.AddComponent<PigMenuWindow>();
                Instance._root = (RectTransform)canvas.transform;
            }

            if (Instance.isOpen)
            {
                Instance.Close();
            }
            else
            {
                Instance.Open();
            }
        }

        public override bool openOnStart => false;
        public override bool closeOnPause => true;
        public override bool closeOnUICancel => true;
        public override bool blocksPlayerInput => true;
        public override bool showCursorWhileOpen => true;
        /// <summary>
        /// After a rebuild this is the first card's action button, or null if there are no pig
        /// definitions.
        /// </summary>
        public override Selectable objectToSelectOnOpen => _firstButton;

        /// <summary>
        /// Rebuilding on each open picks up the current language and the current summon key for the
        /// hint.
        /// </summary>
        public override void OnOpen() => Rebuild();

        public override void Update()
        {
            base.Update();
            // Polls every 15th frame, which is about four times a second at 60 fps, so status
            // changes made elsewhere appear without rewriting text every frame.
            if (isOpen && Time.frameCount % 15 == 0)
            {
                Refresh();
            }
        }

        // ---------------------------------------------------------------- build

        private void Rebuild()
        {
            // Destroy is deferred to the end of the frame, but _panel is reassigned just below, so
            // nothing here touches the old panel again.
            if (_panel != null)
            {
                Destroy(_panel.gameObject);
            }

            // Clearing stops Refresh from writing to widgets that belong to the destroyed panel.
            _cards.Clear();
            _firstButton = null;

            Image panel = UiKit.Panel(_root, "Panel", UiKit.Paper);
            _panel = panel.rectTransform;
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0.5f, 0.5f);
            _panel.anchoredPosition = Vector2.zero;

            VerticalLayoutGroup vertical = _panel.gameObject.AddComponent<VerticalLayoutGroup>();
            vertical.padding = new RectOffset(32, 32, 24, 24);
            vertical.spacing = 14f;
            vertical.childAlignment = TextAnchor.UpperCenter;
            vertical.childControlWidth = true;
            vertical.childControlHeight = true;
            vertical.childForceExpandHeight = false;
            vertical.childForceExpandWidth = false;
            // The panel shrinks or grows to its children's preferred size, so it follows the
            // number of cards and any open bios.
            ContentSizeFitter fitter = _panel.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            BuildHeader(_panel);

            foreach (PigDefinition def in PigDefinitions.All)
            {
                BuildCard(_panel, def);
            }

            // The warning is created empty; Refresh fills it and hides it when there is nothing to
            // say. The creation order fixes the vertical order: header, cards, warning, bottom
            // bar, hint.
            _warning = UiKit.Text(_panel, "", 22f, new Color(0.7f, 0.15f, 0.1f));
            _warning.textWrappingMode = TextWrappingModes.Normal;
            _warning.gameObject.AddComponent<LayoutElement>().preferredWidth = CardWidth;

            // Bottom bar.
            RectTransform bottom = Row(_panel, "Bottom", spacing: 18f, alignment: TextAnchor.MiddleCenter);
            UiKit.Button(bottom, Lang.Get("menu.close"), 220f, () => Close(), out _);
            // The key text is read once here, so a changed summon key only shows after the next
            // rebuild.
            TextMeshProUGUI hint = UiKit.Text(_panel,
                Lang.Get("menu.hint", ("key", Plugin.SummonKey.Value.ToUpperInvariant())),
                20f, new Color(0.45f, 0.35f, 0.25f));
            hint.gameObject.AddComponent<LayoutElement>().preferredWidth = CardWidth;

            UiKit.ApplyGameFont(gameObject);
            // Refresh fills in statuses and button labels before the first frame is shown, then
            // focus goes to the first card's button for keyboard or controller use.
            Refresh();
            if (_firstButton != null)
            {
                UIInputHandler.SetSelectedObject(_firstButton.gameObject);
            }
        }

        private void BuildHeader(Transform parent)
        {
            RectTransform row = Row(parent, "Header", spacing: 12f, alignment: TextAnchor.MiddleCenter);
            row.gameObject.AddComponent<LayoutElement>().preferredWidth = CardWidth;

            // No language label of its own: showing and cycling it are one action.
            TextMeshProUGUI title = UiKit.Text(row, Lang.Get("menu.title"), 46f, UiKit.Ink, TextAlignmentOptions.MidlineLeft);
            title.characterSpacing = 2f;
            // A flexible width of 1 lets the title take the leftover width, which pushes the
            // language button to the right end of the row.
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            Button language = UiKit.Button(row, Lang.MenuLanguageLabel(), 300f, OnLanguageButton, out TextMeshProUGUI label);
            label.fontSize = 22f;
            language.GetComponent<LayoutElement>().preferredHeight = 44f;
        }

        private void BuildCard(Transform parent, PigDefinition def)
        {
            Image card = UiKit.Panel(parent, "Card_" + def.Key, new Color(1f, 0.97f, 0.9f, 1f));
            VerticalLayoutGroup v = card.gameObject.AddComponent<VerticalLayoutGroup>();
            v.padding = new RectOffset(16, 16, 14, 14);
            v.spacing = 8f;
            v.childControlWidth = true;
            v.childControlHeight = true;
            v.childForceExpandHeight = false;
            card.gameObject.AddComponent<LayoutElement>().preferredWidth = CardWidth;

            // Top row: portrait | info (name + traits + bio link) | action button.
            RectTransform row = Row(card.transform, "Top", spacing: 18f, alignment: TextAnchor.MiddleLeft);

            // Portrait, always square.
            RectTransform portraitHolder = UiKit.Rect(row, "Portrait");
            LayoutElement size = portraitHolder.gameObject.AddComponent<LayoutElement>();
            // Min and preferred are both 112 and flexible width is 0, so the row can neither
            // stretch nor squash the portrait.
            size.minWidth = size.preferredWidth = size.minHeight = size.preferredHeight = 112f;
            size.flexibleWidth = 0f;

            Texture2D portrait = PigAssets.Portrait(def);
            if (portrait != null)
            {
                RawImage image = portraitHolder.gameObject.AddComponent<RawImage>();
                image.texture = portrait;
                image.raycastTarget = false;
            }
            else
            {
                // With no portrait texture, a rounded tile in the pig's Patch colour shows the
                // first letter of DisplayName, so DisplayName must not be empty or Substring
                // throws.
                Image fallback = portraitHolder.gameObject.AddComponent<Image>();
                fallback.sprite = UiKit.RoundedSprite;
                fallback.type = Image.Type.Sliced;
                fallback.color = def.Patch;
                TextMeshProUGUI initial = UiKit.Text(portraitHolder, def.DisplayName.Substring(0, 1), 56f, Color.white);
                UiKit.Stretch(initial.rectTransform);
            }

            RectTransform info = UiKit.Rect(row, "Info");
            VerticalLayoutGroup infoV = info.gameObject.AddComponent<VerticalLayoutGroup>();
            infoV.spacing = 2f;
            infoV.childControlWidth = true;
            infoV.childControlHeight = true;
            infoV.childForceExpandHeight = false;
            LayoutElement infoSize = info.gameObject.AddComponent<LayoutElement>();
            infoSize.preferredWidth = 330f;
            // 330 is the starting width; a flexible width of 1 lets the info column absorb any
            // spare space in the row.
            infoSize.flexibleWidth = 1f;

            RectTransform nameRow = Row(info, "NameRow", spacing: 14f, alignment: TextAnchor.LowerLeft);
            UiKit.Text(nameRow, def.DisplayName, 38f, UiKit.Ink, TextAlignmentOptions.BottomLeft);
            // Left empty here; Refresh writes either the with-you or the at-home text.
            TextMeshProUGUI status = UiKit.Text(nameRow, "", 24f, UiKit.Accent, TextAlignmentOptions.BottomLeft);

            TextMeshProUGUI traits = UiKit.Text(info, Lang.Get($"pig.{def.Key}.traits"), 21f,
                new Color(0.4f, 0.3f, 0.22f), TextAlignmentOptions.TopLeft);
            traits.textWrappingMode = TextWrappingModes.Normal;

            // The arrow is kept so that Refresh can rotate it to match the bio's open state.
            UiKit.ExpandButton(info, Lang.Get("menu.personality"), 21f, () => ToggleBio(def), out RectTransform arrow);

            // Action stays in the top-right corner whether or not the bio is open.
            Button action = UiKit.Button(row, "", 210f, () => OnPigButton(def), out TextMeshProUGUI label);
            // ??= keeps only the first card's action button as the selection target.
            _firstButton ??= action;

            // Parented to the card rather than the info column, so the bio spans the full width
            // below the top row. CardWidth - 32 matches the card's 16 + 16 horizontal padding, and
            // the bio starts hidden.
            TextMeshProUGUI bio = UiKit.Text(card.transform, Lang.Get($"pig.{def.Key}.bio"), 21f, UiKit.Ink, TextAlignmentOptions.TopLeft);
            bio.textWrappingMode = TextWrappingModes.Normal;
            bio.gameObject.AddComponent<LayoutElement>().preferredWidth = CardWidth - 32;
            bio.gameObject.SetActive(false);

            _cards.Add(new Card
            {
                Def = def,
                Status = status,
                ButtonLabel = label,
                Button = action,
                Arrow = arrow,
                Bio = bio.gameObject,
            });
        }

        /// <summary>
        /// Shared helper for a horizontal row that sizes its children to their preferred sizes and
        /// never stretches them.
        /// </summary>
        private static RectTransform Row(Transform parent, string name, float spacing, TextAnchor alignment)
        {
            RectTransform rect = UiKit.Rect(parent, name);
            HorizontalLayoutGroup group = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.spacing = spacing;
            group.childAlignment = alignment;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;
            return rect;
        }

        // ---------------------------------------------------------------- state

        private void OnPigButton(PigDefinition def)
        {
            // Flips the pig's wanted flag. When there is no summoner instance nothing changes, but
            // Refresh still runs, so the labels stay consistent with the static IsWanted.
            PigSummoner.Instance?.SetWanted(def, !PigSummoner.IsWanted(def));
            Refresh();
        }

        private void ToggleBio(PigDefinition def)
        {
            // Matches cards by definition reference and flips the bio of every card built for that
            // definition.
            foreach (Card card in _cards)
            {
                if (card.Def == def)
                {
                    card.Bio.SetActive(!card.Bio.activeSelf);
                }
            }

            Refresh();
        }

        private void OnLanguageButton()
        {
            // Rebuilding recreates every text in the new language, so any open bios start closed
            // again.
            Lang.CycleOverride();
            Rebuild();
        }

        private void Refresh()
        {
            foreach (Card card in _cards)
            {
                // Status and button label both follow the wanted flag: a wanted pig shows "with
                // you" and offers "send home".
                bool wanted = PigSummoner.IsWanted(card.Def);
                card.Status.text = wanted ? Lang.Get("menu.with_you") : Lang.Get("menu.at_home");
                card.ButtonLabel.text = wanted ? Lang.Get("menu.send_home") : Lang.Get("menu.call");
                bool canCall = PigSummoner.CanCall(card.Def);
                card.Button.interactable = canCall;
                // A card that cannot be called gets a disabled button and a label faded to 40%
                // alpha.
                card.ButtonLabel.alpha = canCall ? 1f : 0.4f;
                // The arrow turns -90 degrees while the bio is open and sits at 0 when it is
                // closed.
                card.Arrow.localRotation = Quaternion.Euler(0f, 0f, card.Bio.activeSelf ? -90f : 0f);
            }

            // _warning is null until the first Rebuild has run.
            if (_warning != null)
            {
                string warning = PigSummoner.MissingModWarning();
                // The missing-mod warning takes priority; only when it is empty does any
                // uncallable card bring up the max-pigs message, with the limit given as 2.
                if (string.IsNullOrEmpty(warning) && _cards.Exists(c => !PigSummoner.CanCall(c.Def)))
                {
                    warning = Lang.Get("menu.max_pigs", ("max", 2));
                }

                _warning.text = warning;
                // Inactive children are skipped by layout groups, so hiding the empty warning
                // removes its space from the panel.
                _warning.gameObject.SetActive(!string.IsNullOrEmpty(warning));
            }
        }
    }
}
