/*
 * Shows one pig as a character sheet in a single reusable window: a live preview from PigStudio
 * with pose and voice buttons on the left, and her traits, looks, personality and story on the
 * right. Open creates the canvas on its first call, stores the pig and opens the window. OnOpen
 * then rebuilds the whole panel and starts the live preview, and OnClose stops it. The _backToMenu
 * flag carries the way the window was left from the buttons through to OnClose, which reopens the
 * pig menu only after Back. Dragging across the preview turns the pig through the nested
 * PreviewSpinner.
 */
using System.Linq;
using GuineaPigsAndTreats.Audio;
using GuineaPigsAndTreats.Pigs;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GuineaPigsAndTreats.UI
{
    /// <summary>
    /// Persona of the pig as a character sheet: her voice, ways of being and history.
    /// </summary>
    internal sealed class PigViewerWindow : MenuWindow
    {
        /// <summary>
        /// Set by the first call to Open and reused afterwards, so every later Open only swaps the
        /// pig on the same canvas.
        /// </summary>
        public static PigViewerWindow? Instance { get; private set; }

        public override bool openOnStart => false;
        public override bool closeOnPause => true;
        public override bool closeOnUICancel => true;
        public override bool blocksPlayerInput => true;
        public override bool showCursorWhileOpen => true;
        /// <summary>
        /// Build points this at the Back button; it is null before the first build.
        /// </summary>
        public override Selectable? objectToSelectOnOpen => _firstButton;

        /// <summary>
        /// One size drives the left column's width, the square preview frame, the pose grid cells
        /// and the voice button, so they all line up.
        /// </summary>
        private const float PreviewSize = 440f;

        // Everything in the right-hand column shares one width, so the traits, looks
        // and the biographies that follow line up at the same margins.
        private const float RightWidth = 520f;

        private PigDefinition _def = PigDefinitions.Frida;
        private RectTransform? _root;
        private RectTransform? _panel;
        /// <summary>
        /// Read by OnClose. Open resets it, OnBack sets it and OnEdit clears it.
        /// </summary>
        private bool _backToMenu;
        private Selectable? _firstButton;
        /// <summary>
        /// Created on the first Say and reused for every sound after that.
        /// </summary>
        private AudioSource? _voice;

        public static void Open(PigDefinition def)
        {
            // The canvas and component are made only once. Later calls skip this block and reuse
            // them.
            if (Instance == null)
            {
                var canvas = UiKit.CreateCanvas("GuineaPigViewer", 610);
                Instance = canvas.gameObject.AddComponent<PigViewerWindow>();
                Instance._root = (RectTransform)canvas.transform;
            }
            Instance._def = def;
            // Reset on each Open, so closing by cancel or pause never reopens the menu left over
            // from an earlier Back.
            Instance._backToMenu = false;
            Instance.Open();
        }

        public override void OnOpen()
        {
            // The sheet is rebuilt on every open, so a different pig fully replaces the previous
            // one's text and buttons.
            Build();
            PigStudio.Instance?.ShowLive(_def, true);
        }

        public override void OnClose()
        {
            PigStudio.Instance?.StopLive();
            if (_backToMenu) PigMenuWindow.OpenMenu();
        }

        private void Build()
        {
            // The previous panel is removed before a new one is built, so reopening never stacks
            // two sheets.
            if (_panel != null) Destroy(_panel.gameObject);
            // Cleared so the selection target never refers to a button on the panel just
            // destroyed.
            _firstButton = null;

            var panelImage = UiKit.Panel(_root!, "Panel", UiKit.Paper);
            _panel = panelImage.rectTransform;
            // A centred anchor and pivot keep the panel in the middle of the screen as the size
            // fitter grows or shrinks it around its content.
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0.5f, 0.5f);
            _panel.anchoredPosition = Vector2.zero;

            var layout = panelImage.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(32, 32, 22, 22);
            layout.spacing = 14f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = false;
            // With preferred-size fitting on both axes, the panel takes its size from its
            // children, so a longer biography makes the sheet taller.
            var fit = panelImage.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var title = UiKit.Text(_panel, _def.DisplayName, 46f, UiKit.Ink, TextAlignmentOptions.Center);
            title.characterSpacing = 2f; // a name is set like a name

            var body = Row(_panel, "Body", 28f, TextAnchor.UpperCenter);
            BuildLeft(body);
            BuildRight(body);

            // A long biography is the sheet filling up, not the screen running out.
            var bottom = Row(_panel, "Bottom", 18f, TextAnchor.MiddleCenter);
            // Back is created first and becomes the button selected on open.
            _firstButton = UiKit.Button(bottom, Lang.Get("viewer.back"), 240f, OnBack, out _);
            // Only custom pigs can be edited, so bundled pigs get no Edit button.
            if (_def.IsCustom)
            {
                UiKit.Button(bottom, Lang.Get("menu.edit"), 240f, OnEdit, out _);
            }

            // This runs last, once every label of the new panel exists.
            UiKit.ApplyGameFont(gameObject);
        }

        // ----- persona ------------------------------------------------------

        private void BuildLeft(Transform parent)
        {
            var left = Column(parent, "Left", 10f);
            left.gameObject.AddComponent<LayoutElement>().preferredWidth = PreviewSize;

            var frame = UiKit.Panel(left, "PreviewFrame", UiKit.PaperDark);
            var frameLayout = frame.gameObject.AddComponent<LayoutElement>();
            // The min and preferred sizes are equal, so the layout cannot squeeze the frame out of
            // square.
            frameLayout.preferredWidth = frameLayout.minWidth = PreviewSize;
            frameLayout.preferredHeight = frameLayout.minHeight = PreviewSize;

            // Inset by a small margin, so the frame shows around the square preview.
            var previewRect = UiKit.Rect(frame.transform, "Preview");
            UiKit.Stretch(previewRect);
            // A 6-unit inset on each side leaves a 428 by 428 preview inside the 440 frame.
            previewRect.offsetMin = new Vector2(6f, 6f);
            previewRect.offsetMax = new Vector2(-6f, -6f);
            var raw = previewRect.gameObject.AddComponent<RawImage>();
            // Without a studio the preview has no texture and shows nothing.
            raw.texture = PigStudio.Instance != null ? PigStudio.Instance.LiveTexture : null;
            // The image must be a raycast target for drag events to reach PreviewSpinner.
            raw.raycastTarget = true;
            previewRect.gameObject.AddComponent<PreviewSpinner>();

            var poses = UiKit.Rect(left, "Poses");
            var grid = poses.gameObject.AddComponent<GridLayoutGroup>();
            // Three cells of (440 − 16) / 3 ≈ 141.3 plus two 8-unit gaps fill exactly 440, so the
            // six poses form two rows of three.
            grid.cellSize = new Vector2((PreviewSize - 16f) / 3f, 44f);
            grid.spacing = new Vector2(8f, 8f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 3;
            PoseButton(poses, "viewer.stand", StudioPose.Idle);
            PoseButton(poses, "viewer.lie", StudioPose.Lie);
            PoseButton(poses, "viewer.sleep", StudioPose.Sleep);
            PoseButton(poses, "viewer.groom", StudioPose.Groom);
            // Beg and Popcorn also play a sound; the other poses are silent.
            PoseButton(poses, "viewer.beg", StudioPose.Beg, PigSound.Wheek);
            PoseButton(poses, "viewer.popcorn", StudioPose.Popcorn, PigSound.Chirp);

            // Her voice answers to the button as well.
            var voice = UiKit.Button(left, "♪ " + Lang.Get("viewer.voice"), PreviewSize, () => Say(PigSound.Chirp), out _);
            voice.GetComponent<LayoutElement>().preferredHeight = 46f;
        }

        private void BuildRight(Transform parent)
        {
            var right = Column(parent, "Right", 8f);
            right.gameObject.AddComponent<LayoutElement>().preferredWidth = RightWidth;

            Paragraph(right, UiKit.KeepPartsTogether(Traits(_def)), 23f, UiKit.Accent);
            Paragraph(right, Looks(_def), 21f, new Color(0.40f, 0.30f, 0.22f));

            Heading(right, Lang.Get("menu.personality"));
            Paragraph(right, Bio(_def), 21f, UiKit.Ink);

            // The story section appears only for bundled pigs whose language table has this key.
            var storyKey = "pig." + _def.Key + ".story";
            if (!_def.IsCustom && Lang.Has(storyKey))
            {
                Heading(right, Lang.Get("viewer.story"));
                Paragraph(right, Lang.Get(storyKey), 21f, UiKit.Ink);
            }
        }

        private void PoseButton(Transform parent, string key, StudioPose pose, PigSound? sound = null)
        {
            // The width of 0 is fine because the grid's cell size sets the button's size.
            UiKit.Button(parent, Lang.Get(key), 0f, () =>
            {
                PigStudio.Instance?.PoseLive(pose);
                if (sound != null) Say(sound.Value);
            }, out var label);
            // The grid gives the button its width, so the label fits it rather than pushing it out.
            label.enableAutoSizing = true;
            label.fontSizeMin = 14f;
            label.fontSizeMax = 22f;
            label.margin = new Vector4(6f, 0f, 6f, 0f);
        }

        /// <summary>The pig speaks one of the sounds she makes, in her own pitch.</summary>
        private void Say(PigSound sound)
        {
            // Falls back to a chirp when the requested sound has no clip. If there is no chirp
            // either, nothing plays.
            var clip = PigSounds.Random(sound) ?? PigSounds.Random(PigSound.Chirp);
            if (clip == null) return;
            if (_voice == null)
            {
                _voice = gameObject.AddComponent<AudioSource>();
                _voice.playOnAwake = false;
                _voice.spatialBlend = 0f; // the viewer has no position
            }
            // The mixer group is tried on every call until SFX_Player exists, then it stays set.
            if (_voice.outputAudioMixerGroup == null && SFX_Player.instance != null)
            {
                _voice.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
            }
            // Bigger pigs sound lower. With Scale 4 the pitch is divided by 2, so a roll of 1.0
            // plays at 0.5. With Scale 1 it stays between 0.97 and 1.04.
            _voice.pitch = Random.Range(0.97f, 1.04f) / Mathf.Sqrt(_def.Scale);
            // PlayOneShot lets quick presses overlap instead of cutting each other off.
            _voice.PlayOneShot(clip, 0.9f);
        }

        // ----- persona text -------------------------------------------------

        /// <summary>"personality · body" for a custom pig; the bundled text otherwise.</summary>
        private static string Traits(PigDefinition def)
            => !def.IsCustom
                ? Lang.Get("pig." + def.Key + ".traits")
                : string.Join(" · ", Lang.ForPig(def, "personality." + PigCreatorWindow.Name(def.Personality) + ".name"),
                    Lang.Get("body." + PigCreatorWindow.Name(def.Look.Body)));

        /// <summary>"Pattern: colours; eyes" for a custom pig; the bundled text otherwise.</summary>
        private static string Looks(PigDefinition def)
        {
            // Bundled pigs have hand-written look text. Only custom pigs have theirs assembled
            // from their coat.
            if (!def.IsCustom) return Lang.Get("pig." + def.Key + ".look");
            // The first colour is always named. The second is added only when the pattern uses at
            // least two.
            var parts = new System.Collections.Generic.List<string> { Colour(def.Look.Color1) };
            if (PigLook.ColorsUsed(def.Look.Pattern) >= 2)
                parts.Add(Colour(def.Look.Color2));
            // The third colour is named when the pattern draws it, and for Mantle and Blanket.
            if (PigLook.DrawsLightColor(def.Look.Pattern) || def.Look.Pattern is CoatPattern.Mantle
                or CoatPattern.Blanket)
                parts.Add(Colour(def.Look.Color3));
            // Builds "pattern, colon, colour list, semicolon, eye phrase". The punctuation comes
            // from Lang, so each language sets its own separators.
            return Lang.Get("pattern." + PigCreatorWindow.Name(def.Look.Pattern))
                   + Lang.Get("punct.colon") + string.Join(Lang.Get("punct.list"), parts)
                   + Lang.Get("punct.semicolon") + Lang.Get(def.Look.Eyes == EyeColor.Red
                ? "viewer.eyes_red" : "viewer.eyes_dark");
        }

        /// <summary>
        /// Lower-cased with the invariant culture so colour names read as part of a sentence.
        /// </summary>
        private static string Colour(CoatColor colour) => Lang.Get("color." + PigCreatorWindow.Name(colour)).ToLowerInvariant();

        /// <summary>
        /// A custom pig's biography is her personality's description. A bundled pig has her own
        /// text.
        /// </summary>
        private static string Bio(PigDefinition def)
            => def.IsCustom
                ? Lang.ForPig(def, "personality." + PigCreatorWindow.Name(def.Personality) + ".desc")
                : Lang.Get("pig." + def.Key + ".bio");

        private static void Heading(Transform parent, string text)
        {
            var t = UiKit.Text(parent, text, 25f, new Color(0.45f, 0.32f, 0.20f), TextAlignmentOptions.BottomLeft);
            // The fixed height with bottom-left alignment keeps the heading just above the
            // paragraph that follows it.
            t.gameObject.AddComponent<LayoutElement>().preferredHeight = 40f;
        }

        private static void Paragraph(Transform parent, string text, float size, Color colour)
        {
            var t = UiKit.Text(parent, text, size, colour, TextAlignmentOptions.TopLeft);
            // Wrapping together with the fixed preferred width makes long text grow downward
            // rather than widening the column.
            t.textWrappingMode = TextWrappingModes.Normal;
            t.gameObject.AddComponent<LayoutElement>().preferredWidth = RightWidth;
        }

        /// <summary>
        /// Children are sized to their preferred size, not stretched, so each column keeps the
        /// width it asks for.
        /// </summary>
        private static RectTransform Row(Transform parent, string name, float spacing,
            TextAnchor alignment = TextAnchor.MiddleCenter)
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
        /// Upper-left alignment keeps the headings and paragraphs flush on one left margin.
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

        // ----- actions ------------------------------------------------------

        private void OnBack()
        {
            _backToMenu = true; // OnClose reopens the menu that brought us here
            Close();
        }

        private void OnEdit()
        {
            // If the custom pig can no longer be found, the button does nothing and the sheet
            // stays open.
            var pig = CustomPigs.Find(_def.Key);
            if (pig == null) return;
            _backToMenu = false; // the creator takes over; do not flash the menu in between
            Close();
            // The viewer closes before the creator opens, and isNew false makes the creator treat
            // this as editing an existing pig.
            PigCreatorWindow.Open(pig.Clone(), isNew: false);
        }

        /// <summary>
        /// Drag over the preview to turn her.
        /// </summary>
        private sealed class PreviewSpinner : MonoBehaviour, IDragHandler
        {
            /// <summary>
            /// Horizontal drag is halved and reversed. Dragging 100 units to the right passes −50
            /// to SpinLive.
            /// </summary>
            public void OnDrag(PointerEventData eventData)
                => PigStudio.Instance?.SpinLive(-eventData.delta.x * 0.5f);
        }
    }
}
