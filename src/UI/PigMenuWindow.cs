/*
 * Builds and runs the pig collection menu, which shows every pig definition either as a vertical
 * scroll list or as a paged carousel, chosen by the MenuLayout setting. Toggle creates one shared
 * window on its own canvas the first time it is called, and every open calls Rebuild, which
 * destroys the previous panel and recreates all widgets from the current definitions, language and
 * layout. Each card keeps its live widgets in _cards; Refresh reads summoner state into them, and
 * Update calls it every 15 frames and eases the carousel strip every frame. Actions that change
 * the set of pigs, the language or the layout call Rebuild, while actions that only change a pig's
 * state call Refresh. Rehoming needs two presses inside a time window, and a support dialog can be
 * laid over the panel when it opens.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using GuineaPigsAndTreats.Pigs;

namespace GuineaPigsAndTreats.UI;

// The collection screen.
internal sealed class PigMenuWindow : MenuWindow
{
    /// <summary>
    /// Set by the first Toggle and kept afterwards, so every later Toggle or OpenMenu reuses the
    /// same window and canvas.
    /// </summary>
    public static PigMenuWindow? Instance { get; private set; }

    const float CardWidth = 720f;
    const float MaxListHeight = 600f;
    const float ScrollbarWidth = 14f;
    const float ScrollbarGap = 8f;
    const int SlidesPerPage = 3;
    const float SlideWidth = 300f;
    const float SlideSpacing = 18f;
    const float ArrowSize = 56f;
    /// <summary>
    /// Horizontal distance the strip moves per page: each slide plus the gap after it, 3 × (300 +
    /// 18) = 954, which is exactly where slide index 3 starts.
    /// </summary>
    const float PageStride = SlidesPerPage * (SlideWidth + SlideSpacing);
    /// <summary>
    /// How long, in unscaled seconds, a first rehome press stays armed.
    /// </summary>
    const float RehomeConfirmSeconds = 5f;

    /// <summary>
    /// One entry per card in the current build, cleared by Rebuild, so Refresh, ToggleBio and
    /// RefreshPhotos only ever touch widgets that exist.
    /// </summary>
    readonly List<Card> _cards = new();
    /// <summary>
    /// Page dots in page order; UpdateCarousel recolours them by index against _page.
    /// </summary>
    readonly List<Image> _dots = new();
    /// <summary>
    /// The canvas transform assigned in Toggle; both the panel and the support overlay are built
    /// under it.
    /// </summary>
    RectTransform? _root;
    RectTransform? _panel;
    TextMeshProUGUI? _warning;
    /// <summary>
    /// The first card's primary button from the latest build; it is null when there are no pigs.
    /// </summary>
    Selectable? _firstButton;
    /// <summary>
    /// Only set in carousel layout; left null in list layout, so UpdateCarousel returns at once.
    /// </summary>
    RectTransform? _strip;
    Button? _previous;
    Button? _next;
    int _page;
    int _pages;
    /// <summary>
    /// Current eased x of the strip, moving toward -_page * PageStride.
    /// </summary>
    float _stripX;
    RectTransform? _support;
    /// <summary>
    /// Key of the pig whose rehome button is armed, or null; it only counts while Time.unscaledTime
    /// is at or before _rehomeArmedUntil.
    /// </summary>
    string? _rehomeArmed;
    float _rehomeArmedUntil;

    /// <summary>
    /// The widgets of one built card that Refresh and the bio and photo handlers need to reach
    /// later; Photo and RehomeLabel are only filled for custom pigs.
    /// </summary>
    sealed class Card
    {
        public PigDefinition Def = null!;
        public TextMeshProUGUI Status = null!;
        public TextMeshProUGUI ButtonLabel = null!;
        public Button Button = null!;
        public RectTransform Arrow = null!;
        public GameObject Bio = null!;
        public RawImage? Photo;
        public TextMeshProUGUI? RehomeLabel;
    }

    public override bool openOnStart => false;
    public override bool closeOnPause => true;
    public override bool closeOnUICancel => true;
    public override bool blocksPlayerInput => true;
    public override bool showCursorWhileOpen => true;
    public override Selectable objectToSelectOnOpen => _firstButton!;

    public static void Toggle()
    {
        // The PortraitReady handler is added only inside this first-creation branch, so it is
        // subscribed once for the life of the window.
        if (Instance == null)
        {
            var canvas = UiKit.CreateCanvas("GuineaPigMenu", 600);
            Instance = canvas.gameObject.AddComponent<PigMenuWindow>();
            Instance._root = (RectTransform)canvas.transform;
            PigStudio.PortraitReady += _ => Instance.RefreshPhotos();
        }
        if (Instance.isOpen) Instance.Close();
        else Instance.Open();
    }

    public static void OpenMenu()
    {
        // Unlike Toggle, this never closes: an already open menu is left as it is.
        if (Instance == null || !Instance.isOpen) Toggle();
    }

    public static void Rehome(CustomPig pig)
    {
        // The definition is captured before Delete so the summoner can forget it and the message
        // can still name the pig afterwards.
        var def = CustomPigs.Definition(pig);
        PigSummoner.Forget(def);
        CustomPigs.Delete(pig);
        PigSummoner.ShowMessage(Lang.ForPig(def, "msg.rehomed"));
    }

    public override void OnOpen()
    {
        // The menu tip is switched off the first time the menu is opened and stays off after that.
        if (Plugin.ShowMenuTip.Value) Plugin.ShowMenuTip.Value = false;
        // Any armed rehome is dropped on open, so a press from a previous visit cannot complete a
        // rehome.
        _rehomeArmed = null;
        Rebuild();
        // A result of 2 from Support.Due adds the extra closing line to the dialog; any positive
        // result shows it, and MarkShown records that it was seen.
        int due = Support.Due();
        if (due > 0) { ShowSupport(due == 2); Support.MarkShown(); }
    }

    /// <summary>
    /// Closing the window also removes the support overlay, which is a child of the same canvas.
    /// </summary>
    public override void OnClose() => CloseSupport();

    public override void Update()
    {
        base.Update();
        if (!isOpen) return;
        UpdateCarousel();
        // Summoner state is polled rather than pushed; at 60 frames a second this refreshes the
        // cards four times a second.
        if (Time.frameCount % 15 == 0) Refresh();
    }

    void Rebuild()
    {
        // The old panel is destroyed and the lists are cleared before anything new is built, so no
        // Card or dot refers to a destroyed widget.
        if (_panel != null) Destroy(_panel.gameObject);
        _cards.Clear();
        _dots.Clear();
        // Reset so list layout leaves UpdateCarousel idle, and so the ??= in BuildCard picks the
        // first button of this build rather than the last.
        _strip = null;
        _firstButton = null;

        var panel = UiKit.Panel(_root!, "Panel", UiKit.Paper);
        _panel = panel.rectTransform;
        // The panel is centred on the canvas, and with the layout group and fitter below it grows
        // to its contents in both directions.
        _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
        _panel.pivot = new Vector2(0.5f, 0.5f);
        _panel.anchoredPosition = Vector2.zero;

        var layout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(32, 32, 24, 24);
        layout.spacing = 14f;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = false;
        var fitter = panel.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        BuildHeader(_panel);
        // A list is needed because BuildCarousel counts the definitions to work out the pages.
        var defs = PigSummoner.AllDefinitions.ToList();
        if (Carousel) BuildCarousel(_panel, defs);
        else
        {
            var list = BuildScrollList(_panel);
            foreach (var def in defs) BuildCard(list, def, false);
        }

        // Built empty; Refresh fills it and hides it whenever there is nothing to say.
        _warning = UiKit.Text(_panel, "", 22f, new Color(0.7f, 0.15f, 0.1f), TextAlignmentOptions.Center);
        _warning.textWrappingMode = TextWrappingModes.Normal;
        _warning.gameObject.AddComponent<LayoutElement>().preferredWidth = ContentWidth;

        var bottom = Row(_panel, "Bottom", 18f, TextAnchor.MiddleCenter);
        UiKit.Fit(UiKit.Button(bottom, Lang.Get("menu.create"), 320f, OnCreate, out var create), create);
        // The layout button is labelled with the layout it switches to, not the one currently
        // shown.
        UiKit.Fit(UiKit.Button(bottom,
            Lang.Get(Carousel ? "menu.layout_list" : "menu.layout_carousel"), 200f, OnLayoutButton, out var layoutLabel), layoutLabel);
        UiKit.Fit(UiKit.Button(bottom, Lang.Get("menu.close"), 180f, Close, out var close), close);

        var footer = Row(_panel, "Footer", 16f, TextAnchor.MiddleCenter);
        footer.gameObject.AddComponent<LayoutElement>().preferredWidth = ContentWidth;
        // The summon key from the config is shown in upper case inside the localised hint.
        var hint = UiKit.Text(footer,
            Lang.Get("menu.hint", ("key", Plugin.SummonKey.Value.ToUpperInvariant())),
            18f, new Color(0.45f, 0.35f, 0.25f), TextAlignmentOptions.MidlineLeft);
        // The hint takes all spare width, which pushes the links to the right end of the footer.
        hint.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        Link(footer, "DonationAlerts",
            UiKit.HeartSprite, Color.white, () => Support.Open("https://dalink.to/examplestreamer"));
        Link(footer, "DeStream",
            UiKit.HeartSprite, Color.white, () => Support.Open("https://destream.net/live/ExampleStreamer/donate"));
        Link(footer, Lang.Get("menu.feedback"),
            UiKit.BubbleSprite, UiKit.Accent, () => Support.Open(Support.FeedbackForm));

        // The game font is applied after every text exists, then Refresh fills the dynamic labels,
        // then the first card button is selected.
        UiKit.ApplyGameFont(gameObject);
        Refresh();
        if (_firstButton != null) UIInputHandler.SetSelectedObject(_firstButton.gameObject);
    }

    // A text link with its icon. The icon is a separate child so the underline
    // and the hover state stay on the whole thing, which is what a link means.
    static void Link(Transform parent, string text, Sprite icon, Color tint,
        UnityAction onClick)
    {
        // The background image is fully transparent but still takes raycasts, so the whole row,
        // icon and text included, is clickable and tinted on hover.
        var rect = UiKit.Rect(parent, "Link_" + text);
        var background = rect.gameObject.AddComponent<Image>();
        background.color = new Color(1f, 1f, 1f, 0f);
        var row = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
        row.spacing = 4f;
        row.childAlignment = TextAnchor.MiddleCenter;
        row.childControlWidth = true;
        row.childControlHeight = true;
        row.childForceExpandWidth = false;
        row.childForceExpandHeight = false;
        var button = rect.gameObject.AddComponent<Button>();
        var colors = button.colors;
        colors.normalColor = Color.white;
        // Hover and press only lower the alpha of the transparent target graphic.
        colors.highlightedColor = new Color(1f, 1f, 1f, 0.75f);
        colors.pressedColor = new Color(1f, 1f, 1f, 0.55f);
        button.colors = colors;
        button.targetGraphic = background;
        button.onClick.AddListener(onClick);

        var iconRect = UiKit.Rect(rect, "Icon");
        var size = iconRect.gameObject.AddComponent<LayoutElement>();
        size.minWidth = size.preferredWidth = 18f;
        size.minHeight = size.preferredHeight = 18f;
        var image = iconRect.gameObject.AddComponent<Image>();
        image.sprite = icon;
        image.color = tint;
        // The icon ignores raycasts so clicks fall through to the link's button.
        image.raycastTarget = false;
        // The underline comes from TextMeshPro rich text wrapped round the label.
        UiKit.Text(rect, $"<u>{text}</u>", 18f, UiKit.Accent, TextAlignmentOptions.MidlineLeft);
    }

    // Support is shown in its own dialog.
    void ShowSupport(bool last)
    {
        // Any existing dialog is removed first, so at most one overlay is ever on screen.
        CloseSupport();
        _support = UiKit.Rect(_root!, "Support");
        UiKit.Stretch(_support);
        // A half-opaque black image stretched over the canvas dims the menu and takes the clicks
        // meant for it while the dialog is up.
        _support.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);

        var box = UiKit.Panel(_support, "Box", UiKit.Paper);
        var boxRect = box.rectTransform;
        boxRect.anchorMin = boxRect.anchorMax = new Vector2(0.5f, 0.5f);
        boxRect.pivot = new Vector2(0.5f, 0.5f);
        var layout = box.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(30, 30, 24, 24);
        layout.spacing = 16f;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        var fitter = box.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var title = UiKit.Text(boxRect, Lang.Get("support.title"), 34f, UiKit.Ink, TextAlignmentOptions.Center);
        title.characterSpacing = 1f;

        var middle = Row(boxRect, "Middle", 24f, TextAnchor.MiddleLeft);
        // The picture is read from a UI folder beside the plugin assembly; if the assembly has no
        // directory, the path is built from an empty string.
        var photo = PigAssets.LoadTexture(
            Path.Combine(Path.GetDirectoryName(typeof(PigMenuWindow).Assembly.Location) ?? "",
                         "UI", "support.jpg"),
            "GuineaPigs support");
        // When no texture comes back, the picture is left out and the text has the row to itself.
        if (photo != null)
        {
            var holder = UiKit.Rect(middle, "Picture");
            var size = holder.gameObject.AddComponent<LayoutElement>();
            size.minWidth = size.preferredWidth = 320f;
            // The height keeps the picture's aspect ratio at a width of 320; for example, a 640 ×
            // 480 image is shown at 320 × 240.
            size.minHeight = size.preferredHeight = 320f * photo.height / photo.width;
            var image = holder.gameObject.AddComponent<RawImage>();
            image.texture = photo;
            image.raycastTarget = false;
        }

        string text = Lang.Get("support.text");
        // On the final showing the extra line is added in a coloured rich-text tag.
        if (last) text += "\n\n<color=#B4632B>" + Lang.Get("support.last") + "</color>";
        var body = UiKit.Text(middle, text, 21f, UiKit.Ink, TextAlignmentOptions.MidlineLeft);
        body.textWrappingMode = TextWrappingModes.Normal;
        body.gameObject.AddComponent<LayoutElement>().preferredWidth = 430f;

        var buttons = Row(boxRect, "Buttons", 14f, TextAnchor.MiddleCenter);
        IconButton(buttons, "DonationAlerts", 236f,
            UiKit.HeartSprite, Color.white, () => Support.Open("https://dalink.to/examplestreamer"));
        IconButton(buttons, "DeStream", 196f,
            UiKit.HeartSprite, Color.white, () => Support.Open("https://destream.net/live/ExampleStreamer/donate"));
        IconButton(buttons, Lang.Get("support.feedback"), 260f,
            UiKit.BubbleSprite, UiKit.Accent, () => Support.Open(Support.FeedbackForm));
        UiKit.Fit(UiKit.Button(buttons, Lang.Get("menu.close"), 180f, CloseSupport, out var close), close);

        UiKit.ApplyGameFont(_support.gameObject);
        // Close is selected so that keyboard or gamepad input starts on the dialog instead of on
        // the hidden menu.
        UIInputHandler.SetSelectedObject(close.gameObject);
    }

    // A menu button whose label leaves room for an icon on its left, so the
    // icon never collides with the centred text.
    static void IconButton(Transform parent, string text, float width,
        Sprite icon, Color tint, UnityAction onClick)
    {
        UiKit.Fit(UiKit.Button(parent, text, width, onClick, out var label), label);
        // The 46-unit left margin clears the icon: it starts 16 in and is 22 wide, so it ends at
        // 38, which leaves 8 units before the text.
        label.margin = new Vector4(22f + 24f, 0f, 12f, 0f);
        var iconRect = UiKit.Rect(label.transform, "Icon");
        iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
        iconRect.pivot = new Vector2(0f, 0.5f);
        iconRect.anchoredPosition = new Vector2(16f, 0f);
        iconRect.sizeDelta = new Vector2(22f, 22f);
        var image = iconRect.gameObject.AddComponent<Image>();
        image.sprite = icon;
        image.color = tint;
        image.raycastTarget = false;
    }

    void CloseSupport()
    {
        // When there is no dialog this only clears the field and hands selection back.
        if (_support != null) Destroy(_support.gameObject);
        _support = null;
        // Give selection back to the window, which is still open underneath.
        if (isOpen && _firstButton != null)
            UIInputHandler.SetSelectedObject(_firstButton.gameObject);
    }

    void BuildHeader(Transform panel)
    {
        // The title takes all spare width, which keeps the language button at the right end of the
        // header.
        var row = Row(panel, "Header", 12f, TextAnchor.MiddleCenter);
        row.gameObject.AddComponent<LayoutElement>().preferredWidth = ContentWidth;
        var title = UiKit.Text(row, Lang.Get("menu.title"), 46f, UiKit.Ink, TextAlignmentOptions.MidlineLeft);
        title.characterSpacing = 2f;
        title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

        var language = UiKit.Button(row, Lang.MenuLanguageLabel(), 300f,
                                    OnLanguageButton, out var languageLabel);
        languageLabel.fontSize = 22f;
        UiKit.Fit(language, languageLabel);
        // The height is set after Fit, so the language button stays shorter than the standard
        // buttons.
        language.GetComponent<LayoutElement>().preferredHeight = 44f;
    }

    // The cards sit in a vertical scroll list.
    static RectTransform BuildScrollList(Transform parent)
    {
        var holder = UiKit.Rect(parent, "List");
        var holderLayout = holder.gameObject.AddComponent<LayoutElement>();
        // 720 + 14 + 8 = 742, room for a card plus the scrollbar and its gap.
        holderLayout.preferredWidth = CardWidth + ScrollbarWidth + ScrollbarGap;

        var viewport = UiKit.Rect(holder, "Viewport");
        UiKit.Stretch(viewport);
        viewport.pivot = new Vector2(0f, 1f);
        viewport.gameObject.AddComponent<RectMask2D>();

        var content = UiKit.Rect(viewport, "Cards");
        // The content is stretched across the top of the viewport, and its height is left to the
        // fitter so the list grows downward.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.sizeDelta = Vector2.zero;
        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 14f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var bar = BuildScrollbar(holder);

        var scroll = holder.gameObject.AddComponent<ScrollRect>();
        scroll.content = content;
        scroll.viewport = viewport;
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 40f;
        scroll.verticalScrollbar = bar;
        // The scrollbar hides and the viewport takes its width whenever all the cards fit.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
        scroll.verticalScrollbarSpacing = ScrollbarGap;

        // The holder keeps the height of the cards up to 600; past that it stops growing and the
        // list scrolls.
        holder.gameObject.AddComponent<FitHeight>().Init(content, holderLayout, MaxListHeight);
        return content;
    }

    static Scrollbar BuildScrollbar(RectTransform parent)
    {
        var track = UiKit.Panel(parent, "Scrollbar", new Color(0.87f, 0.78f, 0.62f, 0.7f));
        var trackRect = track.rectTransform;
        trackRect.anchorMin = new Vector2(1f, 0f);
        trackRect.anchorMax = new Vector2(1f, 1f);
        trackRect.pivot = new Vector2(1f, 0.5f);
        // The track is 14 wide, pinned to the right edge and as tall as the holder.
        trackRect.sizeDelta = new Vector2(ScrollbarWidth, 0f);

        var area = UiKit.Rect(trackRect, "SlidingArea");
        UiKit.Stretch(area);
        var handle = UiKit.Panel(area, "Handle", new Color(0.62f, 0.42f, 0.24f, 1f));
        UiKit.Stretch(handle.rectTransform);

        var bar = track.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = handle.rectTransform;
        bar.targetGraphic = handle;
        // BottomToTop makes a value of 1 the top of the track, which matches how the ScrollRect's
        // vertical position runs.
        bar.direction = Scrollbar.Direction.BottomToTop;
        return bar;
    }

    /// <summary>
    /// Any stored value other than "carousel" gives the list layout.
    /// </summary>
    static bool Carousel => Plugin.MenuLayout.Value == "carousel";

    // The width body text is wrapped to, so that a sentence reads across the
    // menu rather than down it.
    static float ContentWidth => Carousel
        ? SlidesPerPage * SlideWidth + (SlidesPerPage - 1) * SlideSpacing + 2 * ArrowSize + 2 * 12f
        : CardWidth + ScrollbarWidth + ScrollbarGap;

    // Every pig in a row instead of a column, paged by the arrows and dots.
    void BuildCarousel(Transform parent, List<PigDefinition> defs)
    {
        var row = Row(parent, "Carousel", 12f, TextAnchor.MiddleCenter);
        // The arrow handlers read _page when they are clicked, not when they are built.
        _previous = ArrowButton(row, true, () => GoToPage(_page - 1));

        var viewport = UiKit.Rect(row, "Viewport");
        viewport.gameObject.AddComponent<RectMask2D>();
        var viewportSize = viewport.gameObject.AddComponent<LayoutElement>();
        // 3 × 300 + 2 × 18 = 936, exactly one page of slides; the mask hides the rest of the
        // strip.
        viewportSize.minWidth = viewportSize.preferredWidth
            = SlidesPerPage * SlideWidth + (SlidesPerPage - 1) * SlideSpacing;

        _strip = UiKit.Rect(viewport, "Slides");
        // Anchored and pivoted at the top-left corner, so a negative anchoredPosition.x slides
        // later pages into view.
        _strip.anchorMin = new Vector2(0f, 1f);
        _strip.anchorMax = new Vector2(0f, 1f);
        _strip.pivot = new Vector2(0f, 1f);
        var layout = _strip.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = SlideSpacing;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = true;
        var fitter = _strip.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        foreach (var def in defs) BuildCard(_strip, def, true);
        // The viewport follows the tallest slide, up to a cap of 2000.
        viewport.gameObject.AddComponent<FitHeight>().Init(_strip, viewportSize, 2000f);

        _next = ArrowButton(row, false, () => GoToPage(_page + 1));
        // For example, 7 pigs give ceil(7 / 3) = 3 pages; no pigs still gives one page, so the
        // clamp below has a valid range.
        _pages = Mathf.Max(1, Mathf.CeilToInt(defs.Count / (float)SlidesPerPage));
        // The page survives rebuilds and is pulled back in range when there are fewer pigs, for
        // example from page 2 to page 1 when only two pages remain.
        _page = Mathf.Clamp(_page, 0, _pages - 1);
        // The strip starts at its target, so a rebuild does not animate in from page 0.
        _stripX = -_page * PageStride;

        var dots = Row(parent, "Dots", 10f, TextAnchor.MiddleCenter);
        for (int p = 0; p < _pages; p++)
        {
            // Copied into a local so each dot's handler keeps its own page number rather than the
            // loop variable.
            int page = p;
            var dot = UiKit.Rect(dots, $"Dot{p}");
            var size = dot.gameObject.AddComponent<LayoutElement>();
            size.minWidth = size.preferredWidth = 16f;
            size.minHeight = size.preferredHeight = 16f;
            var image = dot.gameObject.AddComponent<Image>();
            image.sprite = UiKit.CircleSprite;
            var button = dot.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => GoToPage(page));
            _dots.Add(image);
        }
        // With a single page the dots row is hidden.
        dots.gameObject.SetActive(_pages > 1);
        // Called once here so the dot colours and arrow states are right before the first Update.
        UpdateCarousel();
    }

    // A triangle sprite, turned round for the previous page.
    static Button ArrowButton(Transform parent, bool pointsLeft, UnityAction onClick)
    {
        var holder = UiKit.Panel(parent, pointsLeft ? "Previous" : "Next", UiKit.PaperDark);
        var size = holder.gameObject.AddComponent<LayoutElement>();
        size.minWidth = size.preferredWidth = ArrowSize;
        size.minHeight = size.preferredHeight = ArrowSize;
        var button = holder.gameObject.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        var arrow = UiKit.Rect(holder.transform, "Arrow");
        UiKit.Stretch(arrow);
        // A 14-unit inset on every side leaves a 28 × 28 triangle inside the 56-unit button.
        arrow.offsetMin = new Vector2(14f, 14f);
        arrow.offsetMax = new Vector2(-14f, -14f);
        arrow.localRotation = Quaternion.Euler(0f, 0f, pointsLeft ? 180f : 0f);
        var image = arrow.gameObject.AddComponent<Image>();
        image.sprite = UiKit.TriangleSprite;
        image.color = UiKit.Accent;
        // The triangle ignores raycasts so the button beneath gets the click.
        image.raycastTarget = false;
        return button;
    }

    /// <summary>
    /// Out-of-range requests are pinned to the ends; for example, Previous on page 0 asks for -1
    /// and stays on 0.
    /// </summary>
    void GoToPage(int page) => _page = Mathf.Clamp(page, 0, _pages - 1);

    // Eased, not snapped.
    void UpdateCarousel()
    {
        if (_strip == null) return;
        float target = -_page * PageStride;
        // 1 − e^(−12·dt) keeps the easing speed the same at any frame rate; at 60 fps dt is about
        // 0.0167 and the strip covers about 18% of the remaining distance each frame. Unscaled
        // time keeps it moving when game time is stopped.
        _stripX = Mathf.Lerp(_stripX, target, 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
        // Snaps within half a unit so the strip comes to rest exactly on the page.
        if (Mathf.Abs(_stripX - target) < 0.5f) _stripX = target;
        _strip.anchoredPosition = new Vector2(_stripX, 0f);
        for (int p = 0; p < _dots.Count; p++)
            _dots[p].color = p == _page ? UiKit.Accent : new Color(0.62f, 0.5f, 0.38f, 0.45f);
        // The arrows are disabled at the first and last page.
        if (_previous != null) _previous.interactable = _page > 0;
        if (_next != null) _next.interactable = _page < _pages - 1;
    }

    // A card: portrait, name, status and traits, then the actions; the bio
    // folds out under the personality button.
    void BuildCard(Transform parent, PigDefinition def, bool slide)
    {
        // The card's layout group controls its children's sizes; the alignment is centred for
        // slides and left-aligned in the list.
        var card = UiKit.Panel(parent, "Card_" + def.Key, new Color(1f, 0.97f, 0.9f, 1f));
        var layout = card.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(16, 16, 14, 14);
        layout.spacing = 8f;
        layout.childAlignment = slide ? TextAnchor.UpperCenter : TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        var cardSize = card.gameObject.AddComponent<LayoutElement>();
        // A slide has a fixed 300 width (minimum and preferred), while a list card only prefers
        // 720.
        if (slide) cardSize.minWidth = cardSize.preferredWidth = SlideWidth;
        else cardSize.preferredWidth = CardWidth;

        // With the card itself as the container, a slide stacks portrait, info and buttons
        // vertically; in the list they sit side by side.
        var top = slide
            ? card.rectTransform   // a slide stacks the portrait above
            : Row(card.transform, "Top", 18f, TextAnchor.MiddleLeft);

        // Fixed-size portrait plus an expanding info column.
        var holder = UiKit.Rect(top, "Portrait");
        float portraitSize = slide ? 140f : 112f;
        var holderSize = holder.gameObject.AddComponent<LayoutElement>();
        holderSize.minWidth = holderSize.preferredWidth = portraitSize;
        holderSize.minHeight = holderSize.preferredHeight = portraitSize;
        holderSize.flexibleWidth = 0f;
        if (slide)
        {
            var centreRow = Row(top, "PortraitRow", 0f, TextAnchor.MiddleCenter);
            // For a slide, the holder is moved into a centring row; since the card had no other
            // children yet, that row ends up first in the card.
            holder.SetParent(centreRow, false);
        }
        // A custom portrait may not be rendered yet; its empty image is kept in Photo so
        // RefreshPhotos can fill it later.
        var portrait = def.IsCustom ? PigStudio.Portrait(def)
                                    : PigAssets.Portrait(def);
        var image = UiKit.Portrait(holder, portrait, PigStudio.BadgeColour(def));
        var disc = holder.GetComponent<Image>();
        // Clicking the portrait opens the viewer, which is also how custom pigs are viewed, since
        // they get no View button.
        disc.raycastTarget = true;   // holds the View Pig button
        var view = holder.gameObject.AddComponent<Button>();
        view.targetGraphic = disc;
        view.onClick.AddListener(() => OnView(def));

        var info = UiKit.Rect(top, "Info");
        var infoLayout = info.gameObject.AddComponent<VerticalLayoutGroup>();
        infoLayout.spacing = 2f;
        // Left alignment inside a three-across card looks ragged, so the
        // carousel keeps the whole info column centred.
        infoLayout.childAlignment = slide ? TextAnchor.UpperCenter : TextAnchor.UpperLeft;
        infoLayout.childControlWidth = true;
        infoLayout.childControlHeight = true;
        infoLayout.childForceExpandHeight = false;
        var infoSize = info.gameObject.AddComponent<LayoutElement>();
        infoSize.preferredWidth = slide
            ? SlideWidth - 2 * 16
            : CardWidth - 2 * 16 - 112f - 18f - 210f - 18f;
        infoSize.flexibleWidth = 1f;

        var anchor = slide ? TextAlignmentOptions.Center : TextAlignmentOptions.BottomLeft;
        var nameRow = Row(info, "NameRow", 14f,
            slide ? TextAnchor.LowerCenter : TextAnchor.LowerLeft);
        var name = UiKit.Text(nameRow, def.DisplayName, slide ? 34f : 38f, UiKit.Ink, anchor);
        // Long names shrink down to size 22 instead of wrapping or overflowing.
        name.enableAutoSizing = true;
        name.fontSizeMin = 22f;
        name.fontSizeMax = slide ? 34f : 38f;
        // The status line, filled in by Refresh.
        var status = UiKit.Text(nameRow, "", 24f, UiKit.Accent, anchor);

        var traitsText = UiKit.Text(info, UiKit.KeepPartsTogether(Traits(def)), slide ? 19f : 21f,
            new Color(0.4f, 0.3f, 0.22f), slide ? TextAlignmentOptions.Top : TextAlignmentOptions.TopLeft);
        traitsText.textWrappingMode = TextWrappingModes.Normal;

        // The actions.
        var buttonColumn = UiKit.Rect(top, "Buttons");
        var buttonLayout = buttonColumn.gameObject.AddComponent<VerticalLayoutGroup>();
        buttonLayout.spacing = 8f;
        buttonLayout.childAlignment = TextAnchor.UpperCenter;
        buttonLayout.childControlWidth = true;
        buttonLayout.childControlHeight = true;
        buttonLayout.childForceExpandHeight = false;

        float buttonWidth = slide ? 260f : 210f;
        var primary = UiKit.Button(buttonColumn, "", buttonWidth, () => OnPigButton(def),
                                   out var label);
        UiKit.Fit(primary, label);
        // ??= keeps the first card's button as the selection target for the whole build.
        _firstButton ??= primary;

        // Built-in pigs get a View button; custom pigs get Edit and Rehome instead.
        if (!def.IsCustom)
        {
            var viewButton = UiKit.Button(buttonColumn, Lang.Get("menu.view"), buttonWidth,
                                     () => OnView(def), out var viewLabel);
            viewButton.GetComponent<LayoutElement>().preferredHeight = 40f;
            viewLabel.fontSize = 22f;
            UiKit.Fit(viewButton, viewLabel);
        }
        TextMeshProUGUI? rehomeLabel = null;
        if (def.IsCustom)
        {
            var edit = UiKit.Button(buttonColumn, Lang.Get("menu.edit"), buttonWidth,
                                    () => OnEdit(def), out var editLabel);
            edit.GetComponent<LayoutElement>().preferredHeight = 40f;
            editLabel.fontSize = 22f;
            var rehome = UiKit.Button(buttonColumn, Lang.Get("menu.rehome"), buttonWidth,
                                      () => OnRehome(def), out rehomeLabel);
            rehome.GetComponent<LayoutElement>().preferredHeight = 36f;
            rehomeLabel.fontSize = 19f;
            rehomeLabel.color = new Color(0.45f, 0.32f, 0.2f);
            UiKit.Fit(rehome, rehomeLabel);
        }

        // The expander sits below the whole card in a slide and below the info column in the list;
        // its arrow is kept so Refresh can turn it.
        UiKit.ExpandButton(slide ? card.transform : info, Lang.Get("menu.personality"), 21f,
                           () => ToggleBio(def), out var arrow);

        var bio = UiKit.Text(card.transform, Bio(def), slide ? 19f : 21f,
                              UiKit.Ink, TextAlignmentOptions.TopLeft);
        bio.textWrappingMode = TextWrappingModes.Normal;
        // A slide's wrap width is bounded by the slide.
        bio.gameObject.AddComponent<LayoutElement>().preferredWidth
            = (slide ? SlideWidth : CardWidth) - 32f;
        // Every bio starts folded, including after a rebuild.
        bio.gameObject.SetActive(false);

        _cards.Add(new Card { Def = def, Status = status, ButtonLabel = label,
                              Button = primary, Arrow = arrow, Bio = bio.gameObject,
                              Photo = def.IsCustom ? image : null,
                              RehomeLabel = rehomeLabel });
    }

    static string Traits(PigDefinition def)
    {
        // Built-in pigs have a fixed traits string under their key; custom pigs are described from
        // their personality, body and pattern, joined with a middle dot.
        if (!def.IsCustom) return Lang.Get("pig." + def.Key + ".traits");
        var look = def.Look;
        return string.Join(" · ", new[]
        {
            Lang.ForPig(def, "personality." + PigCreatorWindow.Name(def.Personality) + ".name"),
            Lang.Get("body." + PigCreatorWindow.Name(look.Body)),
            Lang.Get("pattern." + PigCreatorWindow.Name(look.Pattern)),
        });
    }

    static string Bio(PigDefinition def)
    {
        // Custom pigs reuse the description of their personality, while built-in pigs have their
        // own bio under their key.
        return def.IsCustom
            ? Lang.ForPig(def, "personality." + PigCreatorWindow.Name(def.Personality) + ".desc")
            : Lang.Get("pig." + def.Key + ".bio");
    }

    static RectTransform Row(Transform parent, string name, float spacing, TextAnchor alignment)
    {
        // Children are sized by the layout with no forced expansion, so each keeps its preferred
        // size unless it sets a flexible width.
        var rect = UiKit.Rect(parent, name);
        var layout = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = spacing;
        layout.childAlignment = alignment;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        return rect;
    }

    void OnPigButton(PigDefinition def)
    {
        // Flips the pig between wanted and not wanted; if there is no summoner instance nothing
        // changes, but the labels are still refreshed.
        PigSummoner.Instance?.SetWanted(def, !PigSummoner.IsWanted(def));
        // Refreshes at once rather than waiting for the next 15-frame poll.
        Refresh();
    }

    // Close first, then open the viewer.
    void OnView(PigDefinition def)
    {
        // The menu closes before the viewer opens.
        Close();
        PigViewerWindow.Open(def);
    }

    // Only custom pigs can be edited.
    void OnEdit(PigDefinition def)
    {
        var pig = CustomPigs.Find(def.Key);
        // If no custom pig matches the key, nothing happens and the menu stays open.
        if (pig == null) return;
        Close();
        // The creator is handed a clone, so the stored pig is not touched while it is being
        // edited.
        PigCreatorWindow.Open(pig.Clone(), false);
    }

    // The first press arms the button; a second press before it runs out
    // rehomes the pig.
    void OnRehome(PigDefinition def)
    {
        // Example: a press at t = 10 arms the button until 15; a second press at 13 rehomes the
        // pig, while one at 16 only arms it again. Pressing another pig's Rehome moves the arming
        // to that pig.
        if (_rehomeArmed != def.Key || Time.unscaledTime > _rehomeArmedUntil)
        {
            _rehomeArmed = def.Key;
            _rehomeArmedUntil = Time.unscaledTime + RehomeConfirmSeconds;
            Refresh();
            return;
        }
        _rehomeArmed = null;
        var pig = CustomPigs.Find(def.Key);
        if (pig != null) Rehome(pig);
        // Rebuilt rather than refreshed, because the set of cards has changed.
        Rebuild();
    }

    void OnCreate()
    {
        Close();
        // The creator opens on a new random pig with its flag set to true, unlike OnEdit, which
        // passes false.
        PigCreatorWindow.Open(CustomPigs.CreateRandom(), true);
    }

    // Switches between the list and the carousel, then rebuilds.
    void OnLayoutButton()
    {
        // The choice is written to the config entry, so it holds for later openings too.
        Plugin.MenuLayout.Value = Carousel ? "list" : "carousel";
        Rebuild();
    }

    void ToggleBio(PigDefinition def)
    {
        foreach (var card in _cards)
            if (card.Def == def) card.Bio.SetActive(!card.Bio.activeSelf);
        // Refresh turns the expander arrow to match the new state.
        Refresh();
    }

    // Cycles the language and rebuilds, which retranslates every line on the page.
    void OnLanguageButton()
    {
        // The language steps to its next override; the rebuild re-reads every localised string.
        Lang.CycleOverride();
        Rebuild();
    }

    // Portraits can be finished after this window is built; fill the empty
    // photo holders as they arrive.
    void RefreshPhotos()
    {
        // Only custom cards still waiting for a texture are looked at, so portraits that are
        // already filled are left alone.
        foreach (var card in _cards.Where(c => c.Photo != null && c.Photo!.texture == null))
        {
            var texture = PigStudio.Portrait(card.Def);
            if (texture == null || card.Photo == null) continue;
            card.Photo.texture = texture;
            // The image is switched on together with receiving its texture.
            card.Photo.enabled = true;
        }
    }

    void Refresh()
    {
        // Arming also ends by time alone, so within 15 frames of the window closing the label goes
        // back to Rehome without any click.
        bool arming = _rehomeArmed != null && Time.unscaledTime <= _rehomeArmedUntil;
        foreach (var card in _cards)
        {
            bool wanted = PigSummoner.IsWanted(card.Def);
            card.Status.text = wanted ? Lang.Get("menu.with_you") : Lang.Get("menu.at_home");
            card.ButtonLabel.text = wanted ? Lang.Get("menu.send_home") : Lang.Get("menu.call");

            bool canCall = PigSummoner.CanCall(card.Def);
            card.Button.interactable = canCall;
            // A pig that cannot be called has its button disabled and its label dimmed to 40%
            // opacity.
            card.ButtonLabel.alpha = canCall ? 1f : 0.4f;

            // Turns the arrow while the bio is open.
            card.Arrow.localRotation = Quaternion.Euler(0f, 0f,
                card.Bio.activeSelf ? -90f : 0f);
            if (card.RehomeLabel != null)
            {
                // Only the armed pig's label asks for confirmation; all the others keep the normal
                // text.
                bool sure = arming && _rehomeArmed == card.Def.Key;
                card.RehomeLabel.text = Lang.Get(sure ? "menu.rehome_confirm" : "menu.rehome");
            }
        }

        if (_warning != null)
        {
            // The missing-mod warning takes precedence over the cap message.
            string text = PigSummoner.MissingModWarning();
            // The missing-mod warning comes first; otherwise say when the cap is reached.
            if (string.IsNullOrEmpty(text)
                && _cards.Exists(c => !PigSummoner.CanCall(c.Def)))
            {
                // Shown when any pig cannot be called; the figure in the message is the cap.
                text = Lang.Get("menu.max_pigs", ("max", PigSummoner.MaxPigsPerPlayer));
            }
            _warning.text = UiKit.KeepKoreanWords(text);
            // The warning line is hidden when the text is empty, so it takes no space in the
            // panel.
            _warning.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }
    }

    // Keeps the viewport as tall as its content, up to a maximum.
    sealed class FitHeight : MonoBehaviour
    {
        /// <summary>
        /// The content whose preferred height is tracked, and the layout element whose preferred
        /// height is set to match.
        /// </summary>
        RectTransform _content = null!;
        LayoutElement _layout = null!;
        float _max;

        public void Init(RectTransform content, LayoutElement layout, float max)
        {
            _content = content;
            _layout = layout;
            _max = max;
        }

        void LateUpdate()
        {
            // Example: with a 600 cap, content wanting 850 gets 600 and scrolls, while content
            // wanting 400 gets 400.
            float wanted = Mathf.Min(LayoutUtility.GetPreferredHeight(_content), _max);
            // Written only when the value changes, so the layout is not marked for rebuild every
            // frame.
            if (!Mathf.Approximately(_layout.preferredHeight, wanted))
                _layout.preferredHeight = wanted;
        }
    }
}
