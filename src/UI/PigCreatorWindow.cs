/*
 * Edits one CustomPig on a single canvas that is created on the first Open and reused after that.
 * Open stores the pig, normalizes its look and records the key of the look that already has a
 * render, then opens the window. Each open, and each change to a choice, rebuilds the form from
 * the pig's current data. Build remakes the whole panel, while BuildOptions remakes only the right
 * column. Look edits go through Change, which normalizes the look and asks the studio for a new
 * live render. Save, Cancel and a two-click Delete set a flag so that closing returns to the
 * roster menu.
 */
using GuineaPigsAndTreats.Pigs;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GuineaPigsAndTreats.UI
{
    /// <summary>
    /// The character creator: name, gender, eyes, personality, coat and colours.
    /// </summary>
    internal sealed class PigCreatorWindow : MenuWindow
    {
        /// <summary>
        /// Assigned by the first Open and reused by every later Open; nothing in this class clears
        /// it.
        /// </summary>
        public static PigCreatorWindow Instance { get; private set; }
        /// <summary>
        /// False before the first Open, because Instance is still null then.
        /// </summary>
        public static bool IsOpenNow => Instance != null && Instance.isOpen;

        /// <summary>
        /// Sets the order of the coat buttons in a four-column grid, so Smooth to Rosette fill the
        /// first row and Long, Texel and Hairless fill the second.
        /// </summary>
        private static readonly CoatBody[] s_bodyOrder =
        {
            CoatBody.Smooth, CoatBody.Teddy, CoatBody.Crested, CoatBody.Rosette,
            CoatBody.Long, CoatBody.Texel, CoatBody.Hairless
        };

        /// <summary>
        /// Used both as the side of the square preview frame and as the preferred width of the left
        /// column.
        /// </summary>
        private const float PreviewSize = 440f;
        /// <summary>
        /// Preferred width of the options column and of the personality description, so the wrapped
        /// description lines up with the column.
        /// </summary>
        private const float RightWidth = 700f;

        /// <summary>
        /// Fill of the chosen option button, and the ring colour of the chosen swatch.
        /// </summary>
        private static readonly Color Selected = new(0.88f, 0.6f, 0.32f, 1f);

        /// <summary>
        /// The canvas transform that parents each rebuilt panel; it outlives every rebuild.
        /// </summary>
        private RectTransform _root;
        private RectTransform _panel;
        /// <summary>
        /// Recreated by each Build, then cleared and refilled by BuildOptions without touching the
        /// left column.
        /// </summary>
        private RectTransform _options;
        private TMP_InputField _nameField;
        /// <summary>
        /// Text of the Delete button; it stays null for a new pig, because no Delete button is made
        /// then.
        /// </summary>
        private TextMeshProUGUI _deleteLabel;

        /// <summary>
        /// Open assigns the caller's object itself, so every edit in this window writes straight
        /// into that object.
        /// </summary>
        private CustomPig _pig = new();
        /// <summary>The look this pig already has a render for; null when it is brand new.</summary>
        private string _savedLook;
        /// <summary>
        /// Picks the title, hides Delete, and skips refreshing a summoned pig on save.
        /// </summary>
        private bool _isNew;
        /// <summary>
        /// Armed by the first Delete click; Build resets it so a rebuilt form needs two clicks
        /// again.
        /// </summary>
        private bool _confirmDelete;
        /// <summary>
        /// Read by OnClose and set only by the Save, Cancel and Delete handlers.
        /// </summary>
        private bool _backToMenu;
        /// <summary>
        /// The Save button, which the base window selects on open; it is null until Build runs.
        /// </summary>
        private Selectable _firstButton;

        /// <summary>
        /// The pig is stored and normalized before Open runs, because OnOpen builds the form from
        /// it at once.
        /// </summary>
        public static void Open(CustomPig pig, bool isNew)
        {
            if (Instance == null)
            {
                // The canvas is only made when no instance exists yet.
                var canvas = UiKit.CreateCanvas("GuineaPigCreator", 610);
                Instance = canvas.gameObject.AddComponent<PigCreatorWindow>();
                Instance._root = canvas.transform as RectTransform;
            }

            Instance._pig = pig;
            // Normalizing before the CacheKey is read lets the stored key match the keys that
            // Change produces, since Change normalizes too.
            Instance._pig.Look.Normalize();
            // UpdatePreview compares each preview's look key with this value and tells ShowLive
            // whether the look is still the saved one.
            Instance._savedLook = isNew ? null : pig.Look.CacheKey;
            Instance._isNew = isNew;
            // Delete arming and the return-to-menu choice are cleared so they don't carry over
            // from an earlier session.
            Instance._confirmDelete = false;
            Instance._backToMenu = false;
            Instance.Open();
        }

        public override void OnOpen()
        {
            // Build runs first because it creates the RawImage that shows the studio's live
            // texture.
            Build();
            UpdatePreview();
        }

        public override void OnClose()
        {
            // Runs on every way of closing, so the live render is stopped even when the window is
            // closed by pausing.
            PigStudio.Instance?.StopLive();
            // Leaving by the menus goes back to the roster; Escape just closes.
            if (_backToMenu)
            {
                PigMenuWindow.OpenMenu();
            }
        }

        public override bool openOnStart => false;
        public override bool closeOnPause => true;
        public override bool closeOnUICancel => false;
        public override bool blocksPlayerInput => true;
        public override bool showCursorWhileOpen => true;
        /// <summary>
        /// Points at the Save button made by the latest Build.
        /// </summary>
        public override Selectable objectToSelectOnOpen => _firstButton;

        // --- Data handling -------------------------------------------------

        public static string Name(CoatBody body) => body.ToString().ToLowerInvariant();
        /// <summary>
        /// SkinPatches is the only value given an underscore; the others are just lowercased, so
        /// Self gives "self". These names build the text keys, such as "pattern.skin_patches".
        /// </summary>
        public static string Name(CoatPattern pattern) =>
            pattern == CoatPattern.SkinPatches ? "skin_patches" : pattern.ToString().ToLowerInvariant();
        public static string Name(CoatColor color) => color.ToString().ToLowerInvariant();
        public static string Name(PigPersonality personality) => personality.ToString().ToLowerInvariant();

        /// <summary>The definition as it would be spawned right now, for the preview.</summary>
        private PigDefinition PreviewDefinition() =>
            CustomPigs.Build(_pig.Key,
                string.IsNullOrWhiteSpace(_pig.Name) ? "?" : _pig.Name,
                _pig.Gender, _pig.Personality, _pig.Look);

        // --- UI ------------------------------------------------------------

        private void Build()
        {
            // Building again (after a click) must not keep the old form around.
            if (_panel != null)
            {
                // Unity destroys the object at the end of the frame, so the old panel lingers
                // briefly beside the new one that is built under _root.
                Destroy(_panel.gameObject);
            }

            // Cleared so that nothing still points at a Save button from the old panel.
            _firstButton = null;

            // The panel is centred on the canvas by its centre anchor and pivot, with no offset.
            var panel = UiKit.Panel(_root, "Panel", UiKit.Paper);
            _panel = panel.rectTransform;
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0.5f, 0.5f);
            _panel.anchoredPosition = Vector2.zero;

            // The size comes from what it holds, so text can never be cut off.
            var layout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
            // RectOffset takes left, right, top, bottom, so there are 32 pixels at each side and
            // 22 at the top and bottom.
            layout.padding = new RectOffset(32, 32, 22, 22);
            layout.spacing = 14f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = false;
            // Sizes the panel to the vertical layout's preferred size in both directions.
            var fitter = panel.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var header = UiKit.Text(_panel, Lang.Get(_isNew ? "creator.title_new" : "creator.title_edit"), 42f, UiKit.Ink,
                TextAlignmentOptions.Center);
            header.characterSpacing = 2f;

            // The body row holds the preview column on the left and the options column on the
            // right.
            var body = Row(_panel, "Body", 28f, TextAnchor.UpperCenter);
            BuildLeft(body);
            _options = Column(body, "Options", 10f);
            _options.gameObject.AddComponent<LayoutElement>().preferredWidth = RightWidth;
            BuildOptions();

            var buttons = Row(_panel, "Bottom", 18f, TextAnchor.MiddleCenter);
            // Save is made first and becomes the button selected when the window opens.
            _firstButton = UiKit.Button(buttons, Lang.Get("creator.save"), 260f, OnSave, out _);
            UiKit.Button(buttons, Lang.Get("creator.cancel"), 220f, OnCancel, out _);
            // A new pig has nothing to delete, so _deleteLabel stays null for it, and OnDelete
            // checks for that. The rebuilt button asks anew, so a delete armed before is disarmed.
            _confirmDelete = false;
            // Only a pig that already exists gets a Delete button.
            if (!_isNew)
            {
                var del = UiKit.Button(buttons, Lang.Get("creator.delete"), 260f, OnDelete, out _deleteLabel);
                UiKit.Fit(del, _deleteLabel);
            }

            // Runs after every text object has been created, so all of them get the game font.
            UiKit.ApplyGameFont(gameObject);
        }

        /// <summary>The 3D preview with the name, gender and eye choices under it.</summary>
        private void BuildLeft(Transform parent)
        {
            var column = Column(parent, "Left", 10f);
            // Fixes the left column to the preview's width, so the name row and choices below it
            // wrap to that width.
            column.gameObject.AddComponent<LayoutElement>().preferredWidth = PreviewSize;

            var frame = UiKit.Panel(column, "PreviewFrame", UiKit.PaperDark);
            var frameSize = frame.gameObject.AddComponent<LayoutElement>();
            // Setting the minimum as well as the preferred size stops the layout from shrinking
            // the preview below 440.
            frameSize.minWidth = frameSize.preferredWidth = PreviewSize;
            frameSize.minHeight = frameSize.preferredHeight = PreviewSize;
            var host = UiKit.Rect(frame.transform, "Preview");
            UiKit.Stretch(host);
            // The 6-pixel inset leaves the darker frame showing as a border.
            host.offsetMin = new Vector2(6f, 6f);
            host.offsetMax = new Vector2(-6f, -6f);
            var raw = host.gameObject.AddComponent<RawImage>();
            // The texture is read once per build; without a studio, the image has no texture.
            raw.texture = PigStudio.Instance != null ? PigStudio.Instance.LiveTexture : null;
            // The image must receive raycasts so that drag events reach the PreviewSpinner on the
            // same object.
            raw.raycastTarget = true;
            host.gameObject.AddComponent<PreviewSpinner>();

            Label(column, Lang.Get("creator.name"));
            var nameRow = Row(column, "NameRow", 10f, TextAnchor.MiddleLeft);
            // The field starts with the pig's current name and writes each edit back into the pig.
            _nameField = NameField(nameRow, _pig.Name);
            UiKit.Button(nameRow, Lang.Get("creator.random_name"), 150f, OnRandomName, out var randomText);
            // The button text is set to 22 points inside a button 150 pixels wide.
            randomText.fontSize = 22f;

            Label(column, Lang.Get("creator.gender"));
            var genderGrid = Grid(column, 2, 210f);
            // Gender is stored as the char 'f' or 'm'.
            Option(genderGrid, Lang.Get("gender.f"), _pig.Gender == 'f', () => SetGender('f'));
            Option(genderGrid, Lang.Get("gender.m"), _pig.Gender == 'm', () => SetGender('m'));

            Label(column, Lang.Get("creator.eyes"));
            var eyesGrid = Grid(column, 2, 210f);
            Option(eyesGrid, Lang.Get("eyes.dark"), _pig.Look.Eyes == EyeColor.Dark, () => SetEyes(EyeColor.Dark));
            Option(eyesGrid, Lang.Get("eyes.red"), _pig.Look.Eyes == EyeColor.Red, () => SetEyes(EyeColor.Red));
        }

        /// <summary>
        /// Eyes sit in the left column, which BuildOptions does not redraw, so a full Build is
        /// needed. Unlike Change, this does not call Normalize.
        /// </summary>
        private void SetEyes(EyeColor eyes)
        {
            _pig.Look.Eyes = eyes;
            Build();
            UpdatePreview();
        }

        /// <summary>Everything to the right of the preview.</summary>
        private void BuildOptions()
        {
            // Guards against a call made before Build has created the options column.
            if (_options == null)
            {
                return;
            }

            // Walks backwards over the column's children. They are destroyed at the end of the
            // frame, after the new rows have been added.
            for (var i = _options.childCount - 1; i >= 0; i--)
            {
                Destroy(_options.GetChild(i).gameObject);
            }

            var look = _pig.Look;

            Label(_options, Lang.Get("creator.coat"));
            var bodies = Grid(_options, 4, 166f);
            foreach (var body in s_bodyOrder)
            {
                // Each loop pass has its own body variable, so each button's lambda sets its own
                // coat.
                Option(bodies, Lang.Get("body." + Name(body)), look.Body == body, () => SetBody(body));
            }

            Label(_options, Lang.Get("creator.pattern"));
            var patterns = Grid(_options, 4, 166f);
            // Goes through every pattern in the enum's declaration order.
            foreach (CoatPattern pattern in System.Enum.GetValues(typeof(CoatPattern)))
            {
                // A hairless pig is offered only skin patterns, and a furred pig only fur
                // patterns.
                if (PigLook.IsSkinPattern(pattern) != look.Hairless)
                {
                    continue;
                }

                Option(patterns, Lang.Get("pattern." + Name(pattern)), look.Pattern == pattern,
                    () => Change(l => l.Pattern = pattern));
            }

            // Colour 1 always gets a row, and further rows appear only if the pattern uses them. A
            // total of 1 shows one row, and a total of 3 shows all three. The light colour's row
            // shows whenever the pattern draws it.
            var total = PigLook.ColorsUsed(look.Pattern);
            ColourRow(ColourLabel(1), look.Color1, c => Change(l => l.Color1 = c));
            if (total >= 2)
            {
                ColourRow(ColourLabel(2), look.Color2, c => Change(l => l.Color2 = c));
            }
            if (PigLook.DrawsLightColor(look.Pattern))
            {
                ColourRow(ColourLabel(3), look.Color3, c => Change(l => l.Color3 = c));
            }

            // The reshuffle button appears only for patterns with random patches. Range with int
            // limits never returns the maximum, so the seed runs from 1 to 999999.
            if (PigLook.HasRandomPatches(look.Pattern))
            {
                var reshuffle = UiKit.Button(_options, Lang.Get("creator.new_spots"), 260f,
                    () => Change(l => l.Seed = UnityEngine.Random.Range(1, 1000000)), out var shuffleText);
                shuffleText.fontSize = 22f;
                // A height of 44 matches the option grid's cells.
                reshuffle.GetComponent<LayoutElement>().preferredHeight = 44f;
            }

            Label(_options, Lang.Get("creator.personality"));
            // Made once and shared by every personality label, so Lang.ForPig can word each one
            // for this pig's current name and gender.
            var preview = PreviewDefinition();
            var personalities = Grid(_options, 3, 224f);
            foreach (PigPersonality personality in System.Enum.GetValues(typeof(PigPersonality)))
            {
                // A personality click redraws only the right column, which holds the names and the
                // description.
                Option(personalities, Lang.ForPig(preview, "personality." + Name(personality) + ".name"),
                    _pig.Personality == personality, () =>
                    {
                        _pig.Personality = personality;
                        BuildOptions();
                    });
            }

            // The description shown always belongs to the personality picked now.
            var desc = UiKit.Text(_options, Lang.ForPig(preview, "personality." + Name(_pig.Personality) + ".desc"),
                21f, UiKit.Ink, TextAlignmentOptions.TopLeft);
            // Normal wrapping keeps long descriptions inside the 700-pixel width.
            desc.textWrappingMode = TextWrappingModes.Normal;
            desc.gameObject.AddComponent<LayoutElement>().preferredWidth = RightWidth;

            UiKit.ApplyGameFont(_options.gameObject);
        }

        /// <summary>
        /// The arms are tried in order, so a Himalayan pattern names colour 1 "body" even on a
        /// hairless pig. With Dalmatian, colour 2 is "spots". Any which other than 1 or 2, such as
        /// 3, gets the light label.
        /// </summary>
        private string ColourLabel(int which)
        {
            var pattern = _pig.Look.Pattern;
            var key = which switch
            {
                1 when pattern == CoatPattern.Himalayan => "creator.color.body",
                2 when pattern == CoatPattern.Himalayan => "creator.color.points",
                1 when _pig.Look.Hairless => "creator.color.skin",
                1 => "creator.color.main",
                2 when pattern == CoatPattern.Dalmatian => "creator.color.spots",
                2 => "creator.color.second",
                _ => "creator.color.light"
            };
            return Lang.Get(key);
        }

        /// <summary>One colour, as a label with the name of the current pick and a strip of swatches.</summary>
        private void ColourRow(string label, CoatColor selected, System.Action<CoatColor> pick)
        {
            // The header joins the row label, the localized colon and the name of the current
            // colour.
            Label(_options, label + Lang.Get("punct.colon") + Lang.Get("color." + Name(selected)));
            var row = Row(_options, "Swatches", 8f, TextAnchor.MiddleLeft);
            foreach (CoatColor colour in System.Enum.GetValues(typeof(CoatColor)))
            {
                // Skin colours are offered only to hairless pigs, and fur colours only to furred
                // ones.
                if (PigLook.IsSkin(colour) != _pig.Look.Hairless)
                {
                    continue;
                }

                // The loop variable is captured per pass, so each swatch passes its own colour to
                // pick.
                Swatch(row, colour, colour == selected, () => pick(colour));
            }
        }

        private static void Label(Transform parent, string text)
        {
            var label = UiKit.Text(parent, text, 24f, new Color(0.45f, 0.32f, 0.2f), TextAlignmentOptions.BottomLeft);
            // Each section label is 30 pixels tall, with its text at the bottom, just above its
            // choices.
            label.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
        }

        /// <summary>
        /// The column count is fixed, so rows grow with the number of choices; seven coats in four
        /// columns make two rows of 44-pixel cells.
        /// </summary>
        private static RectTransform Grid(Transform parent, int columns, float cellWidth)
        {
            var rect = UiKit.Rect(parent, "Choices");
            var grid = rect.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(cellWidth, 44f);
            grid.spacing = new Vector2(8f, 8f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;
            return rect;
        }

        /// <summary>
        /// The panel colour marks the selection. The normal tint is white so that this colour shows
        /// unchanged until the button is hovered or pressed.
        /// </summary>
        private void Option(Transform parent, string text, bool selected, System.Action onClick)
        {
            var background = UiKit.Panel(parent, "Option", selected ? Selected : UiKit.PaperDark);
            var button = background.gameObject.AddComponent<Button>();
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.93f, 0.8f);
            colors.selectedColor = new Color(1f, 0.93f, 0.8f);
            colors.pressedColor = new Color(0.85f, 0.75f, 0.6f);
            button.colors = colors;
            // The listener wraps onClick, so the given action runs on each click.
            button.onClick.AddListener(() => onClick());

            var label = UiKit.Text(background.transform, text, 21f,
                selected ? Color.white : UiKit.Ink, TextAlignmentOptions.Center);
            // Auto-sizing between 14 and 21 points lets longer labels shrink to fit the fixed
            // cell.
            label.enableAutoSizing = true;
            label.fontSizeMin = 14f;
            label.fontSizeMax = 21f;
            label.margin = new Vector4(6f, 0f, 6f, 0f);
            UiKit.Stretch(label.rectTransform);
        }

        /// <summary>A colour the pig can be had in, with a ring around the current pick.</summary>
        private static void Swatch(Transform parent, CoatColor colour, bool selected, System.Action onClick)
        {
            // The colour is put in the object's name, so each swatch can be told apart in the
            // hierarchy.
            var holder = UiKit.Rect(parent, "Swatch_" + colour);
            var size = holder.gameObject.AddComponent<LayoutElement>();
            size.minWidth = size.preferredWidth = 46f;
            size.minHeight = size.preferredHeight = 46f;

            // The ring is the full 46-pixel circle behind the colour disc, and it is also the
            // button's target graphic.
            var ring = holder.gameObject.AddComponent<Image>();
            ring.sprite = UiKit.CircleSprite;
            ring.color = selected ? Selected : new Color(0.55f, 0.42f, 0.3f, 0.6f);

            var button = holder.gameObject.AddComponent<Button>();
            button.targetGraphic = ring;
            button.onClick.AddListener(() => onClick());

            var colourRect = UiKit.Rect(holder, "Colour");
            UiKit.Stretch(colourRect);
            // A chosen swatch's disc is inset 7 pixels instead of 4, so its disc is 32 pixels wide
            // instead of 38 and more of the ring shows.
            var inset = selected ? 7f : 4f;
            colourRect.offsetMin = new Vector2(inset, inset);
            colourRect.offsetMax = new Vector2(-inset, -inset);
            var colourImage = colourRect.gameObject.AddComponent<Image>();
            colourImage.sprite = UiKit.CircleSprite;
            // The first three entries of the array are used as red, green and blue, and alpha is
            // left at 1.
            var rgb = PigLook.Rgb(colour);
            colourImage.color = new Color(rgb[0], rgb[1], rgb[2]);
            // The disc ignores raycasts, so clicks pass through to the ring's button.
            colourImage.raycastTarget = false;
        }

        private TMP_InputField NameField(Transform parent, string text)
        {
            var back = UiKit.Panel(parent, "NameField", new Color(1f, 0.98f, 0.94f));
            var size = back.gameObject.AddComponent<LayoutElement>();
            size.minWidth = size.preferredWidth = 280f;
            size.preferredHeight = 52f;

            // The field is put together while inactive, so it wakes up with all its parts in place.
            back.gameObject.SetActive(false);

            var area = UiKit.Rect(back.transform, "TextArea");
            UiKit.Stretch(area);
            area.offsetMin = new Vector2(14f, 6f);
            area.offsetMax = new Vector2(-14f, -6f);
            // Clips typed text that runs past the padded text area.
            area.gameObject.AddComponent<RectMask2D>();

            var placeholder = UiKit.Text(area, Lang.Get("creator.name_placeholder"), 26f,
                new Color(0.6f, 0.5f, 0.4f), TextAlignmentOptions.MidlineLeft);
            UiKit.Stretch(placeholder.rectTransform);
            var typed = UiKit.Text(area, "", 26f, UiKit.Ink, TextAlignmentOptions.MidlineLeft);
            UiKit.Stretch(typed.rectTransform);

            var field = back.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = area;
            field.textComponent = typed;
            field.placeholder = placeholder;
            // Typing is limited to 20 characters on one line.
            field.characterLimit = 20;
            field.lineType = TMP_InputField.LineType.SingleLine;
            // The field takes its font from the text component only when that has one.
            if (typed.font != null)
            {
                field.fontAsset = typed.font;
            }
            field.pointSize = 26f;

            // Reactivated only after every part has been assigned.
            back.gameObject.SetActive(true);
            // The text is set before the listener is added, so setting it does not write back into
            // the pig.
            field.text = text;
            // Each keystroke updates the pig's name; OnSave also reads the field once more.
            field.onValueChanged.AddListener(value => _pig.Name = value);
            return field;
        }

        /// <summary>
        /// Children keep their preferred sizes, because the row controls their size but never
        /// stretches them.
        /// </summary>
        private static RectTransform Row(Transform parent, string name, float spacing, TextAnchor alignment)
        {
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

        /// <summary>
        /// Works like Row but stacks its children downward from the top left.
        /// </summary>
        private static RectTransform Column(Transform parent, string name, float spacing)
        {
            var rect = UiKit.Rect(parent, name);
            var layout = rect.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            return rect;
        }

        // --- Preview, dragged around to see the pig from all sides ---------

        private sealed class PreviewSpinner : MonoBehaviour, IDragHandler
        {
            /// <summary>
            /// The spin is half the pointer's horizontal movement, negated: dragging 10 pixels
            /// right calls SpinLive(-5).
            /// </summary>
            public void OnDrag(PointerEventData eventData)
            {
                PigStudio.Instance?.SpinLive(-eventData.delta.x * 0.5f);
            }
        }

        // --- Changing the pig ----------------------------------------------

        /// <summary>Any change to how the pig looks gets its own render to show off.</summary>
        private void Change(System.Action<PigLook> change)
        {
            // The edit is applied to the pig's own look, then normalized before anything is
            // redrawn from it.
            change(_pig.Look);
            _pig.Look.Normalize();
            // The options are rebuilt because the pattern and coat decide which pattern, colour
            // and reshuffle rows are shown.
            BuildOptions();
            UpdatePreview();
        }

        /// <summary>
        /// A coat that went from skin to fur (or back) brings a sensible pattern and
        /// a set of colours with it, instead of a skin pattern covering a fur body.
        /// </summary>
        private void SetBody(CoatBody body)
        {
            // Read before Change so that the lambda can compare the old hair state with the new
            // one.
            var wasHairless = _pig.Look.Hairless;
            Change(look =>
            {
                look.Body = body;
                // A move between two coats of the same kind keeps the pattern and colours as they
                // are.
                if (wasHairless == look.Hairless)
                {
                    return;
                }

                // For example, going from Smooth to Hairless sets the Skin pattern with Pink,
                // Cocoa and Pink; going back sets Self with Golden, Black and White.
                look.Pattern = look.Hairless ? CoatPattern.Skin : CoatPattern.Self;
                look.Color1 = look.Hairless ? CoatColor.Pink : CoatColor.Golden;
                look.Color2 = look.Hairless ? CoatColor.Cocoa : CoatColor.Black;
                look.Color3 = look.Hairless ? CoatColor.Pink : CoatColor.White;
            });
        }

        /// <summary>
        /// Gender changes the wording rather than the look, so it rebuilds the form but does not
        /// call UpdatePreview.
        /// </summary>
        private void SetGender(char gender)
        {
            _pig.Gender = gender;
            Build(); // The "She/He" voice and tone change, so the lines do too.
        }

        private void OnRandomName()
        {
            // The current name is passed along with the gender.
            _pig.Name = CustomPigs.RandomName(_pig.Gender, _pig.Name);
            // The field exists only after Build has run.
            if (_nameField != null)
            {
                // Setting the field's text fires its listener, which stores the same name in the
                // pig again.
                _nameField.text = _pig.Name;
            }
        }

        private void UpdatePreview()
        {
            var preview = PreviewDefinition();
            // The second argument is true when the preview's look key equals the key recorded by
            // Open.
            PigStudio.Instance?.ShowLive(preview, preview.Look?.CacheKey == _savedLook);
        }

        // --- Buttons -------------------------------------------------------

        private void OnSave()
        {
            // The field's text, when a field exists, takes priority over the stored name.
            if (_nameField != null)
            {
                _pig.Name = _nameField.text;
            }

            // When the cleaned name is blank, a random name for the pig's gender replaces it.
            if (string.IsNullOrWhiteSpace(CustomPigs.CleanName(_pig.Name)))
            {
                _pig.Name = CustomPigs.RandomName(_pig.Gender, null);
            }

            // The pig is saved first, and its definition is taken afterwards from the saved data.
            CustomPigs.Save(_pig);

            var definition = CustomPigs.Definition(_pig);
            // Only an existing pig that PigSummoner reports as wanted is refreshed; a new pig is
            // skipped.
            if (!_isNew && PigSummoner.IsWanted(definition))
            {
                PigSummoner.Refresh(definition);
            }

            // Set before Close so that OnClose opens the roster menu.
            _backToMenu = true;
            Close();
        }

        private void OnCancel()
        {
            _backToMenu = true;
            Close();
        }

        private void OnDelete()
        {
            // The first click only arms the delete and changes the button text to ask for
            // confirmation.
            if (!_confirmDelete)
            {
                _confirmDelete = true;
                if (_deleteLabel != null)
                {
                    _deleteLabel.text = Lang.Get("creator.delete_confirm");
                }
                return;
            }

            // The stored pig is looked up by key; when none is found, nothing is rehomed, but the
            // window still closes.
            var saved = CustomPigs.Find(_pig.Key);
            if (saved != null)
            {
                // Rehome is given the stored pig, not the one being edited.
                PigMenuWindow.Rehome(saved);
            }

            _backToMenu = true;
            Close();
        }
    }
}
