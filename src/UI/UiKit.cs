/*
 * Builds the mod's screens from code alone: persistent screen-space canvases, rounded panels,
 * TextMeshPro labels, buttons and round portrait badges, each created under a parent through Rect.
 * Every sprite is computed on first use by MakeSprite from a per-pixel function, mostly a clamped
 * signed distance so edges fade over about one pixel, and the public sprite properties cache the
 * result in a static field. White sprites take their colour from the Image tint, while the paw and
 * heart carry their own colours. Labels pass through KeepKoreanWords. Until the HUD font exists
 * they keep TextMeshPro's default font, and ApplyGameFont can swap the game font into an already
 * built tree later.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GuineaPigsAndTreats.UI
{
    /// <summary>
    /// Shared building blocks for the mod's screens: canvases, panels, text,
    /// buttons and small procedurally drawn sprites.
    /// </summary>
    internal static class UiKit
    {
        /// <summary>
        /// Lazily built sprite caches. Unity's == treats a destroyed Sprite as null, so a destroyed
        /// cached sprite is simply rebuilt on next access.
        /// </summary>
        private static Sprite s_rounded;
        private static Sprite s_paw;
        private static Sprite s_heart;
        private static Sprite s_triangle;
        private static Sprite s_arrow;
        private static Sprite s_circle;
        private static Sprite s_largeCircle;
        private static Sprite s_badgeDisc;
        private static Sprite s_badgeRing;
        private static Sprite s_bubble;

        public const float BadgeOuter = 0.96875f;
        public const float BadgeInner = 0.91796875f;

        public static readonly Color Paper = new Color(0.96f, 0.91f, 0.8f, 0.97f);
        public static readonly Color PaperDark = new Color(0.87f, 0.78f, 0.62f, 1f);
        public static readonly Color Ink = new Color(0.24f, 0.16f, 0.1f, 1f);
        public static readonly Color Accent = new Color(0.85f, 0.48f, 0.2f, 1f);
        public static readonly Color BadgeRing = new Color(0.36078432f, 0.24313726f, 0.15686275f, 1f);

        /// <summary>The font the game uses for its interaction prompt, if the HUD exists yet.</summary>
        public static TMP_FontAsset GameFont
        {
            // Null before GUIManager or its prompt text exists, so callers must cope with no font.
            get
            {
                if (GUIManager.instance == null || GUIManager.instance.interactPromptText == null)
                {
                    return null;
                }
                return GUIManager.instance.interactPromptText.font;
            }
        }

        public static Canvas CreateCanvas(string name, int sortingOrder)
        {
            GameObject root = new GameObject(name, typeof(RectTransform));
            // Survives scene loads, so the canvas lives until destroyed explicitly.
            UnityEngine.Object.DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            // Scales against 1920x1080 with width and height weighted equally, so sizes used
            // elsewhere in this class are in that reference space.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // Without a raycaster the buttons on this canvas would never receive clicks.
            root.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        public static RectTransform Rect(Transform parent, string name)
        {
            GameObject child = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps the new RectTransform's local values instead of
            // adjusting them to hold a world position.
            child.transform.SetParent(parent, false);
            return (RectTransform)child.transform;
        }

        public static Image Panel(Transform parent, string name, Color color)
        {
            RectTransform rect = Rect(parent, name);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = RoundedSprite;
            // Sliced drawing uses RoundedSprite's 22 px borders, so the corners stay round at any
            // panel size.
            image.type = Image.Type.Sliced;
            image.color = color;
            return image;
        }

        public static TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
            TextAlignmentOptions alignment)
        {
            RectTransform rect = Rect(parent, "Text");
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset font = GameFont;
            if (font != null)
            {
                label.font = font;
            }
            // Throws on null text, since KeepKoreanWords calls methods on it.
            label.text = KeepKoreanWords(text);
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            // No wrapping by default; callers that want wrapping must turn it back on, and the
            // nobr tags only matter then.
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>Keeps each " · "-separated part of a line on one row, the separator staying with the part before it.</summary>
        public static string KeepPartsTogether(string line)
        {
            string[] parts = line.Split(new[] { " · " }, StringSplitOptions.None);
            return string.Join(" ", parts.Select((part, i) =>
                i < parts.Length - 1 ? "<nobr>" + part + "\u00A0·</nobr>" : "<nobr>" + part + "</nobr>"));
        }

        /// <summary>Wraps each word of Hangul text in nobr so lines break only between words.</summary>
        public static string KeepKoreanWords(string text)
        {
            // Text that already contains nobr, such as output from KeepPartsTogether, is left
            // alone so tags are not nested. Text without any character in the Hangul syllable
            // block U+AC00 to U+D7A3 is also returned unchanged.
            if (text.IndexOf("<nobr>", StringComparison.Ordinal) >= 0
                || !text.Any(c => c >= '\uAC00' && c <= '\uD7A3'))
            {
                return text;
            }
            // Splitting on single spaces keeps empty entries for runs of spaces, and those stay
            // unwrapped, so the original spacing survives the join. Example: "가 나" becomes
            // "<nobr>가</nobr> <nobr>나</nobr>".
            return string.Join(" ", text.Split(' ', StringSplitOptions.None)
                .Select(word => word.Length == 0 ? word : "<nobr>" + word + "</nobr>"));
        }

        public static Button Button(Transform parent, string label, float width, UnityAction onClick,
            out TextMeshProUGUI text)
        {
            // The panel is tinted PaperDark, and the button's tint colours multiply with it, so
            // white leaves PaperDark as it is.
            Image panel = Panel(parent, "Button", PaperDark);
            LayoutElement layout = panel.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = layout.preferredWidth = width;
            layout.flexibleWidth = 0f;
            // Fixed 52 px height and a width that neither shrinks below nor grows past the given
            // value inside a layout group.
            layout.preferredHeight = 52f;
            Button button = panel.gameObject.AddComponent<Button>();
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.93f, 0.8f);
            colors.selectedColor = new Color(1f, 0.93f, 0.8f);
            colors.pressedColor = new Color(0.85f, 0.75f, 0.6f);
            button.colors = colors;
            button.onClick.AddListener(onClick);
            // The label is handed back through out so the caller can change it or pass it to Fit.
            text = Text(panel.transform, label, 28f, Ink, TextAlignmentOptions.Center);
            Stretch(text.rectTransform);
            return button;
        }

        public static Button ExpandButton(Transform parent, string label, float size, UnityAction onClick,
            out RectTransform arrow)
        {
            RectTransform rect = Rect(parent, "ExpandButton");
            Image hitArea = rect.gameObject.AddComponent<Image>();
            // Fully transparent but still a raycast target, so the whole row, label included,
            // responds to clicks.
            hitArea.color = new Color(1f, 1f, 1f, 0f);
            HorizontalLayoutGroup row = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 8f;
            row.childAlignment = TextAnchor.MiddleLeft;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = false;
            // Example: size 32 gives a row 40 high and a square arrow slot 24 by 24.
            rect.gameObject.AddComponent<LayoutElement>().preferredHeight = size + 8f;
            Button button = rect.gameObject.AddComponent<Button>();
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 1f, 1f, 0.8f);
            colors.pressedColor = new Color(1f, 1f, 1f, 0.6f);
            button.colors = colors;
            button.targetGraphic = hitArea;
            button.onClick.AddListener(onClick);
            RectTransform slot = Rect(rect, "ArrowSlot");
            LayoutElement slotLayout = slot.gameObject.AddComponent<LayoutElement>();
            // The slot's LayoutElement fixes the arrow's space in the row. The arrow itself is
            // stretched inside the slot and returned through out.
            slotLayout.minWidth = slotLayout.preferredWidth = size * 0.75f;
            slotLayout.minHeight = slotLayout.preferredHeight = size * 0.75f;
            arrow = Rect(slot, "Arrow");
            Stretch(arrow);
            Image arrowImage = arrow.gameObject.AddComponent<Image>();
            arrowImage.sprite = TriangleSprite;
            arrowImage.color = Accent;
            arrowImage.raycastTarget = false;
            // The label is not returned. Its size is the same value that sizes the arrow and the
            // row.
            Text(rect, label, size, Accent, TextAlignmentOptions.MidlineLeft);
            return button;
        }

        /// <summary>Lets a button label shrink to fit instead of overflowing.</summary>
        public static void Fit(Button button, TextMeshProUGUI label)
        {
            // Call after the label's font size is set, because that size becomes the ceiling.
            // Example: a Button label at 28 may shrink to 16 but never grow.
            label.enableAutoSizing = true;
            label.fontSizeMin = 16f;
            label.fontSizeMax = label.fontSize;
            // The 10 px side margins keep shrunk text off the rounded edges.
            label.margin = new Vector4(10f, 0f, 10f, 0f);
        }

        public static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        public static void ApplyGameFont(GameObject root)
        {
            TMP_FontAsset font = GameFont;
            if (font == null)
            {
                return;
            }
            // true includes inactive children, so hidden parts of the tree get the font too.
            // Labels already using it are skipped.
            foreach (TextMeshProUGUI text in root.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                if (text.font != font)
                {
                    text.font = font;
                }
            }
        }

        public static Sprite RoundedSprite
        {
            get
            {
                if (s_rounded == null)
                {
                    // Signed distance to a 64 px rounded square with corner radius 18, centred on
                    // the pixel grid at 31.5. Example: pixel (0,0) gives qx = qy = 18, so distance
                    // is about 25.5 - 18 = 7.5 and alpha 0. The centre gives -18 and alpha 1.
                    s_rounded = MakeSprite(64, (x, y) =>
                    {
                        float radius = 18f;
                        float qx = Mathf.Max(Mathf.Abs(x - 31.5f) - (31.5f - radius), 0f);
                        float qy = Mathf.Max(Mathf.Abs(y - 31.5f) - (31.5f - radius), 0f);
                        float distance = Mathf.Sqrt(qx * qx + qy * qy) - radius;
                        return new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - distance));
                    }, new Vector4(22f, 22f, 22f, 22f));
                }
                return s_rounded;
            }
        }

        /// <summary>A paw print: one pad and four toes, light fill with a dark outline.</summary>
        public static Sprite PawSprite
        {
            get
            {
                if (s_paw == null)
                {
                    // Five ellipses in a 96 px texture: a large pad low in the texture and four
                    // toes above it. Since y counts upward in a texture, the toes sit at the top.
                    s_paw = MakeSprite(96, (x, y) =>
                    {
                        PawSample sample;
                        sample.x = x;
                        sample.y = y;
                        sample.inside = 0f;
                        sample.outline = 0f;
                        AddEllipse(48f, 36f, 24f, 20f, ref sample);
                        AddEllipse(22f, 62f, 9f, 11f, ref sample);
                        AddEllipse(38f, 72f, 9f, 11f, ref sample);
                        AddEllipse(58f, 72f, 9f, 11f, ref sample);
                        AddEllipse(74f, 62f, 9f, 11f, ref sample);
                        Color fill = new Color(1f, 0.93f, 0.85f);
                        Color edge = new Color(0.3f, 0.18f, 0.12f);
                        Color result;
                        // Pixels outside every ellipse take the dark edge colour, with alpha from
                        // the widened outline, which extends to 1.18 in ellipse units. Example: at
                        // a pad boundary, outline is clamp(0.18 * 24 * 0.85) = 1, so the dark ring
                        // is solid there.
                        if (!(sample.inside > 0f))
                        {
                            result = edge;
                            result.a = sample.outline;
                            return result;
                        }
                        // Inside, colour ramps from edge to fill and is full fill once inside
                        // reaches 1/3, about a third of a pixel in, so a thin dark rim remains.
                        result = Color.Lerp(edge, fill, Mathf.Clamp01(sample.inside * 3f));
                        result.a = 1f;
                        return result;
                    });
                }
                return s_paw;
            }
        }

        public static Sprite HeartSprite
        {
            get
            {
                if (s_heart == null)
                {
                    s_heart = MakeSprite(64, (x, y) =>
                    {
                        // Implicit heart curve (x²+y²-1)³ - x²y³ ≤ 0, scaled by 26 px. Because
                        // texture y grows upward, the lobes point up.
                        float hx = (x - 31.5f) / 26f;
                        float hy = (y - 28f) / 26f;
                        float value = Mathf.Pow(hx * hx + hy * hy - 1f, 3f) - hx * hx * hy * hy * hy;
                        // Inside is opaque. Outside, alpha falls off steeply with the curve value
                        // rather than with pixel distance.
                        return new Color(0.93f, 0.3f, 0.38f, value <= 0f ? 1f : Mathf.Clamp01(1f - value * 40f));
                    });
                }
                return s_heart;
            }
        }

        /// <summary>Right-pointing triangle.</summary>
        public static Sprite TriangleSprite
        {
            get
            {
                if (s_triangle == null)
                {
                    s_triangle = MakeSprite(48, (x, y) =>
                    {
                        // Pixel centres are sampled at +0.5. The triangle has vertices (10,6),
                        // (10,42) and (40,24), and sqrt(1224) = sqrt(18²+30²) normalises both
                        // slanted edges to pixel distances.
                        float px = x + 0.5f;
                        float py = y + 0.5f;
                        float length = Mathf.Sqrt(1224f);
                        float left = px - 10f;
                        float upper = -(18f * (px - 10f) + 30f * (py - 42f)) / length;
                        float lower = (30f * (py - 6f) - 18f * (px - 10f)) / length;
                        // The minimum over the three edges is positive only inside. Example:
                        // (20,24) gives 10, 10.3 and 10.3, so alpha 1.
                        float distance = Mathf.Min(left, Mathf.Min(upper, lower));
                        return new Color(1f, 1f, 1f, Mathf.Clamp01(distance + 0.5f));
                    });
                }
                return s_triangle;
            }
        }

        public static Sprite CircleSprite
        {
            get
            {
                if (s_circle == null)
                {
                    // 128 px disc: fully opaque up to radius 61.5 and transparent from 62.5.
                    s_circle = DiscSprite(128);
                }
                return s_circle;
            }
        }

        /// <summary>A disc large enough for the command wheel's faces (up to 614 px across).</summary>
        public static Sprite LargeCircleSprite
        {
            get
            {
                if (s_largeCircle == null)
                {
                    // 640 x 640 pixels are computed once on first access, so the first use costs
                    // more than later ones.
                    s_largeCircle = DiscSprite(640);
                }
                return s_largeCircle;
            }
        }

        private static Sprite DiscSprite(int size)
        {
            // For size 128 the centre is 63.5, and alpha falls from 1 to 0 between distance 61.5
            // and 62.5.
            float centre = size / 2f - 0.5f;
            return MakeSprite(size, (x, y) =>
            {
                float distance = Mathf.Sqrt(Sq(x - centre) + Sq(y - centre));
                // The edge sits 2 px inside the border, so the outermost pixels are fully
                // transparent and clamped sampling cannot smear colour past the disc.
                return new Color(1f, 1f, 1f, Mathf.Clamp01(centre - 1f - distance));
            });
        }

        /// <summary>Rounded speech bubble with a tail at the lower left.</summary>
        public static Sprite BubbleSprite
        {
            get
            {
                if (s_bubble == null)
                {
                    s_bubble = MakeSprite(64, (x, y) =>
                    {
                        float px = x + 0.5f;
                        float py = y + 0.5f;
                        // The body is a rounded rectangle centred at (32,38) with half extents 14
                        // by 7 plus a 12 px radius. It spans x 6 to 58 and y 19 to 57, and body is
                        // positive inside it.
                        float qx = Mathf.Abs(px - 32f) - 14f;
                        float qy = Mathf.Abs(py - 38f) - 7f;
                        float body = -(Mathf.Sqrt(Sq(Mathf.Max(qx, 0f)) + Sq(Mathf.Max(qy, 0f)))
                            + Mathf.Min(Mathf.Max(qx, qy), 0f) - 12f);
                        // The tail is the triangle (12,6), (18,24), (32,24), cut off above y = 24.
                        // Since the body reaches down to 19, the two overlap and join without a
                        // seam.
                        float top = 24f - py;
                        float right = (18f * (px - 32f) - 20f * (py - 24f)) / -Mathf.Sqrt(Sq(18f) + Sq(20f));
                        float left = (-18f * (px - 12f) - -6f * (py - 6f)) / -Mathf.Sqrt(Sq(18f) + Sq(6f));
                        float tail = Mathf.Min(top, Mathf.Min(right, left));
                        // The max of the two distances is their union.
                        return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(body, tail) + 0.5f));
                    });
                }
                return s_bubble;
            }
        }

        public static Sprite BadgeDiscSprite
        {
            get
            {
                if (s_badgeDisc == null)
                {
                    s_badgeDisc = MakeSprite(128, (x, y) =>
                    {
                        float distance = Mathf.Sqrt(Sq(x - 63.5f) + Sq(y - 63.5f));
                        // Opaque to radius 61.5 and transparent beyond 62.5, matching
                        // BadgeRingSprite's outer edge so the ring sits exactly on the disc.
                        return new Color(1f, 1f, 1f, Mathf.Clamp01(62.5f - distance));
                    });
                }
                return s_badgeDisc;
            }
        }

        public static Sprite BadgeRingSprite
        {
            get
            {
                if (s_badgeRing == null)
                {
                    s_badgeRing = MakeSprite(128, (x, y) =>
                    {
                        float distance = Mathf.Sqrt(Sq(x - 63.5f) + Sq(y - 63.5f));
                        return new Color(1f, 1f, 1f,
                            Mathf.Clamp01(62.5f - distance) * Mathf.Clamp01(distance - 58.75f + 0.5f));
                    });
                }
                return s_badgeRing;
            }
        }

        /// <summary>A round badge in the given colour with a ring and an optional photo on top.</summary>
        public static RawImage Portrait(RectTransform slot, Texture texture, Color colour)
        {
            // The disc goes on the slot itself, so the slot must not already carry another
            // Graphic.
            Image disc = slot.gameObject.AddComponent<Image>();
            disc.sprite = BadgeDiscSprite;
            disc.color = colour;
            disc.raycastTarget = false;
            RectTransform ring = Rect(slot, "Ring");
            Stretch(ring);
            Image ringImage = ring.gameObject.AddComponent<Image>();
            ringImage.sprite = BadgeRingSprite;
            ringImage.color = BadgeRing;
            ringImage.raycastTarget = false;
            // Later siblings draw on top, so the photo covers both the disc and the ring.
            RectTransform photo = Rect(slot, "Photo");
            Stretch(photo);
            RawImage photoImage = photo.gameObject.AddComponent<RawImage>();
            photoImage.texture = texture;
            // With no texture, only the disc and ring show. The returned RawImage lets the caller
            // set a texture and enable it later.
            photoImage.enabled = texture != null;
            photoImage.raycastTarget = false;
            return photoImage;
        }

        /// <summary>Right-pointing arrow: a shaft and a triangular head.</summary>
        public static Sprite ArrowSprite
        {
            get
            {
                if (s_arrow == null)
                {
                    s_arrow = MakeSprite(96, (x, y) =>
                    {
                        float px = x + 0.5f;
                        float py = y + 0.5f;
                        // The shaft spans x 10 to 62 and y 41 to 55. It runs 6 px into the head,
                        // so the head's back edge at 56 leaves no gap.
                        float shaft = Mathf.Min(Mathf.Min(px - 10f, 62f - px), 7f - Mathf.Abs(py - 48f));
                        // The head has vertices (56,22), (56,74) and (88,48), and sqrt(1700) =
                        // sqrt(26²+32²) normalises its slanted edges.
                        float length = Mathf.Sqrt(1700f);
                        float back = px - 56f;
                        float upper = -(26f * (px - 56f) + 32f * (py - 74f)) / length;
                        float lower = (32f * (py - 22f) - 26f * (px - 56f)) / length;
                        float head = Mathf.Min(back, Mathf.Min(upper, lower));
                        return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(shaft, head) + 0.5f));
                    });
                }
                return s_arrow;
            }
        }

        private static float Sq(float v)
        {
            return v * v;
        }

        private static Sprite MakeSprite(int size, Func<int, int, Color> pixel, Vector4 border = default)
        {
            // RGBA32 without mipmaps. Clamp wrapping keeps bilinear filtering from pulling in
            // colour from the opposite edge.
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Row-major from y = 0, the bottom row in SetPixels order, so the callbacks' y
                    // axis points up.
                    pixels[y * size + x] = pixel(x, y);
                }
            }
            texture.SetPixels(pixels);
            // Apply uploads the pixels to the GPU. Without it the sprite would show the texture's
            // uninitialised contents.
            texture.Apply();
            // The pivot is centred at 100 pixels per unit. The border defaults to zero, which
            // disables slicing, and only RoundedSprite passes one.
            return Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u,
                SpriteMeshType.FullRect, border);
        }

        private static void AddEllipse(float cx, float cy, float rx, float ry, ref PawSample sample)
        {
            // The normalised ellipse distance is 1 on the boundary. Multiplying by rx turns it
            // roughly into pixels along x, so the inner edge fades over about one pixel.
            float distance = Mathf.Sqrt(Sq((sample.x - cx) / rx) + Sq((sample.y - cy) / ry));
            // Taking the max over calls forms the union of all ellipses added to this sample.
            sample.inside = Mathf.Max(sample.inside, Mathf.Clamp01((1f - distance) * rx));
            sample.outline = Mathf.Max(sample.outline, Mathf.Clamp01((1.18f - distance) * rx * 0.85f));
        }

        /// <summary>
        /// Passed by ref so that successive AddEllipse calls accumulate into one pixel's result.
        /// </summary>
        private struct PawSample
        {
            public int x;
            public int y;
            public float inside;
            public float outline;
        }
    }
}
