/*
 * Builds UI at runtime without prefabs: a persistent overlay canvas, child rects, sliced panels,
 * text, buttons and an expandable row, all coloured from a fixed palette. Sprites are drawn in
 * code by MakeSprite, which evaluates a per-pixel function over a square texture. Each sprite
 * property stores its result in a static field, so the texture is built on first access and reused
 * after that. Panel uses RoundedSprite and ExpandButton uses TriangleSprite. Text takes the game's
 * prompt font when GUIManager has one, so ApplyGameFont can later give that font to text built
 * while it was missing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GuineaPigsAndTreats.UI;

/// <summary>
/// Small helpers for the runtime-built paper-themed UI: a rounded sprite,
/// simple panels, a text element in the game's font, buttons and a few
/// generated icon sprites.
/// </summary>
internal static class UiKit
{
	public static readonly Color Paper = new(0.96f, 0.91f, 0.8f, 0.97f);
	public static readonly Color PaperDark = new(0.87f, 0.78f, 0.62f, 1f);
	public static readonly Color Ink = new(0.24f, 0.16f, 0.1f, 1f);
	public static readonly Color Accent = new(0.85f, 0.48f, 0.2f, 1f);

	private static Sprite? s_rounded;
	private static Sprite? s_paw;
	private static Sprite? s_heart;
	private static Sprite? s_triangle;

	/// <summary>The game's own pixel font, so built UI matches the vanilla prompt hint.</summary>
	public static TMP_FontAsset? GameFont =>
		GUIManager.instance != null && GUIManager.instance.interactPromptText != null
			? GUIManager.instance.interactPromptText.font
			: null;

	/// <summary>Creates a screen-space overlay canvas that isn't destroyed between scenes.</summary>
	public static Canvas CreateCanvas(string name, int sortingOrder)
	{
		GameObject go = new(name, typeof(RectTransform));
		// The canvas survives scene loads, so whoever creates it is responsible for destroying it.
		Object.DontDestroyOnLoad(go);
		Canvas canvas = go.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.sortingOrder = sortingOrder;
		CanvasScaler scaler = go.AddComponent<CanvasScaler>();
		// UI sizes are authored against 1920x1080 and weighted equally between width and height,
		// so on a 3840x2160 screen every element doubles.
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920f, 1080f);
		scaler.matchWidthOrHeight = 0.5f;
		// Without a raycaster on the canvas, the buttons built under it would receive no clicks.
		go.AddComponent<GraphicRaycaster>();
		return canvas;
	}

	public static RectTransform Rect(Transform parent, string name)
	{
		GameObject go = new(name, typeof(RectTransform));
		// Passing false keeps local position and scale as given instead of offsetting them to hold
		// the world position.
		go.transform.SetParent(parent, false);
		return (RectTransform)go.transform;
	}

	public static Image Panel(Transform parent, string name, Color color)
	{
		RectTransform t = Rect(parent, name);
		Image img = t.gameObject.AddComponent<Image>();
		img.sprite = RoundedSprite;
		// Sliced mode uses the sprite's 22-pixel borders, so the corners stay round at any panel
		// size.
		img.type = Image.Type.Sliced;
		img.color = color;
		return img;
	}

	public static TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
		TextAlignmentOptions alignment)
	{
		RectTransform t = Rect(parent, "Text");
		TextMeshProUGUI tmp = t.gameObject.AddComponent<TextMeshProUGUI>();
		TMP_FontAsset? font = GameFont;
		// With no game font yet, TextMeshPro's default font stays until ApplyGameFont runs.
		if (font != null) tmp.font = font;
		tmp.text = text;
		tmp.fontSize = size;
		tmp.color = color;
		tmp.alignment = alignment;
		tmp.textWrappingMode = TextWrappingModes.NoWrap;
		// Labels ignore raycasts so clicks reach the button underneath.
		tmp.raycastTarget = false;
		return tmp;
	}

	/// <summary>A rounded button with a centred label.</summary>
	public static Button Button(Transform parent, string label, float width, UnityEngine.Events.UnityAction onClick,
		out TextMeshProUGUI text)
	{
		Image image = Panel(parent, "Button", PaperDark);
		LayoutElement le = image.gameObject.AddComponent<LayoutElement>();
		// Equal min and preferred widths with no flexible width stop a layout group from
		// stretching or shrinking the button.
		le.minWidth = le.preferredWidth = width;
		le.flexibleWidth = 0f;
		le.preferredHeight = 52f;
		Button button = image.gameObject.AddComponent<Button>();
		ColorBlock colors = button.colors;
		colors.normalColor = Color.white;
		colors.highlightedColor = new Color(1f, 0.93f, 0.8f, 1f);
		colors.selectedColor = new Color(1f, 0.93f, 0.8f, 1f);
		colors.pressedColor = new Color(0.85f, 0.75f, 0.6f, 1f);
		button.colors = colors;
		button.onClick.AddListener(onClick);

		text = Text(image.transform, label, 28f, Ink, TextAlignmentOptions.Center);
		Stretch(text.rectTransform);
		return button;
	}

	/// <summary>A clickable expandable row: an arrow (handed back to the caller through
	/// <paramref name="arrow"/>) beside a label.</summary>
	public static Button ExpandButton(Transform parent, string label, float size,
		UnityEngine.Events.UnityAction onClick, out RectTransform arrow)
	{
		RectTransform rect = Rect(parent, "ExpandButton");
		Image image = rect.gameObject.AddComponent<Image>();
		// The invisible image still acts as the hit area, so a click anywhere on the row
		// registers.
		image.color = new Color(1f, 1f, 1f, 0f);

		HorizontalLayoutGroup row = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
		row.spacing = 8f;
		row.childAlignment = TextAnchor.MiddleLeft;
		row.childControlWidth = true;
		row.childControlHeight = true;
		row.childForceExpandWidth = false;
		row.childForceExpandHeight = false;
		rect.gameObject.AddComponent<LayoutElement>().preferredHeight = size + 8f;

		Button button = rect.gameObject.AddComponent<Button>();
		ColorBlock colors = button.colors;
		colors.normalColor = Color.white;
		colors.highlightedColor = new Color(1f, 1f, 1f, 0.8f);
		colors.pressedColor = new Color(1f, 1f, 1f, 0.6f);
		button.colors = colors;
		button.targetGraphic = image;
		button.onClick.AddListener(onClick);

		RectTransform arrowSlot = Rect(rect, "ArrowSlot");
		LayoutElement slotLe = arrowSlot.gameObject.AddComponent<LayoutElement>();
		// The slot is fixed at three quarters of the label size, for example 24x24 for size 32.
		// The arrow fills the slot, so the caller can rotate it without the layout resetting it.
		slotLe.minWidth = slotLe.preferredWidth = size * 0.75f;
		slotLe.minHeight = slotLe.preferredHeight = size * 0.75f;
		arrow = Rect(arrowSlot, "Arrow");
		Stretch(arrow);
		Image arrowImage = arrow.gameObject.AddComponent<Image>();
		arrowImage.sprite = TriangleSprite;
		arrowImage.color = Accent;
		arrowImage.raycastTarget = false;

		Text(rect, label, size, Accent, TextAlignmentOptions.MidlineLeft);
		return button;
	}

	public static void Stretch(RectTransform rect)
	{
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.offsetMin = Vector2.zero;
		rect.offsetMax = Vector2.zero;
	}

	/// <summary>Sweeps every text element under <paramref name="root"/> and assigns the
	/// game's own pixel font.</summary>
	public static void ApplyGameFont(GameObject root)
	{
		TMP_FontAsset? font = GameFont;
		// Without the game font, nothing is changed.
		if (font == null) return;
		// The true argument also reaches inactive children.
		foreach (TextMeshProUGUI t in root.GetComponentsInChildren<TextMeshProUGUI>(true))
			if (t.font != font) t.font = font;
	}

	/// <summary>A soft 9-sliced rounded rectangle, generated at runtime.</summary>
	public static Sprite RoundedSprite =>
		s_rounded ??= MakeSprite(64, (x, y) =>
		{
			float radius = 18f;
			// dx and dy measure how far the pixel lies beyond the inner square that is 13.5 pixels
			// from the centre. d is the signed distance to the rounded edge. For example, pixel
			// (0,31) gives dx=18, dy=0, d=0 and alpha 0.5, which leaves a one-pixel soft edge.
			float dx = Mathf.Max(Mathf.Abs(x - 31.5f) - (31.5f - radius), 0f);
			float dy = Mathf.Max(Mathf.Abs(y - 31.5f) - (31.5f - radius), 0f);
			float d = Mathf.Sqrt(dx * dx + dy * dy) - radius;
			return new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - d));
		}, new Vector4(22f, 22f, 22f, 22f));

	/// <summary>A chunky two-toned paw: four toe beans above an oval pad.</summary>
	public static Sprite PawSprite =>
		s_paw ??= MakeSprite(96, (x, y) =>
		{
			// Each Ellipse call keeps the maximum inside and outline values, so the shapes merge
			// into one silhouette.
			PawSample k = default;
			k.x = x; k.y = y;
			// Main pad.
			Ellipse(48f, 36f, 24f, 20f, ref k);
			// Four toe beans along the top.
			Ellipse(22f, 62f, 9f, 11f, ref k);
			Ellipse(38f, 72f, 9f, 11f, ref k);
			Ellipse(58f, 72f, 9f, 11f, ref k);
			Ellipse(74f, 62f, 9f, 11f, ref k);
			Color light = new(1f, 0.93f, 0.85f, 1f);
			Color dark = new(0.3f, 0.18f, 0.12f, 1f);
			// Pixels outside every ellipse get only the outline alpha, which forms the dark rim.
			if (k.inside <= 0f) return new Color(dark.r, dark.g, dark.b, k.outline);
			// Inside values above one third are fully light, so only a thin dark band remains near
			// each edge.
			Color c = Color.Lerp(dark, light, Mathf.Clamp01(k.inside * 3f));
			c.a = 1f;
			return c;
		});

	/// <summary>A simple heart drawn from an implicit heart curve.</summary>
	public static Sprite HeartSprite =>
		s_heart ??= MakeSprite(64, (x, y) =>
		{
			// Implicit heart curve; inside wherever the formula is <= 0.
			float a = (x - 31.5f) / 26f;
			// Pixels where the heart formula is at most zero are opaque. Outside the curve, alpha
			// falls to zero once f reaches 0.025.
			float b = (y - 28f) / 26f;
			float f = Mathf.Pow(a * a + b * b - 1f, 3f) - a * a * b * b * b;
			return new Color(0.93f, 0.3f, 0.38f, f <= 0f ? 1f : Mathf.Clamp01(1f - f * 40f));
		});

	/// <summary>A small, soft-anti-aliased triangle pointing right.</summary>
	public static Sprite TriangleSprite =>
		s_triangle ??= MakeSprite(48, (x, y) =>
		{
			// Distances are measured from pixel centres.
			float cx = x + 0.5f, cy = y + 0.5f;
			// w is the length of the edge normal (18,30). Dividing by it turns d2 and d3 into
			// pixel distances.
			float w = Mathf.Sqrt(18f * 18f + 30f * 30f);
			// Signed distance to the three edges: the base along x=10, and the edges
			// from (10,42) and from (10,6) meeting at the tip (40,24).
			float d1 = cx - 10f;
			float d2 = -(18f * (cx - 10f) + 30f * (cy - 42f)) / w;
			float d3 = (30f * (cy - 6f) - 18f * (cx - 10f)) / w;
			// The minimum of the three distances is positive only inside all three edges.
			float d = Mathf.Min(d1, Mathf.Min(d2, d3));
			return new Color(1f, 1f, 1f, Mathf.Clamp01(d + 0.5f));
		});

	private static float Sq(float v) => v * v;

	private struct PawSample { public int x, y; public float inside, outline; }

	private static void Ellipse(float cx, float cy, float rx, float ry, ref PawSample k)
	{
		float d = Mathf.Sqrt(Sq((k.x - cx) / rx) + Sq((k.y - cy) / ry));
		// Scaling by rx turns the normalised distance into roughly pixels inside the edge, capped
		// at 1. The outline reaches out to 1.18 radii.
		k.inside = Mathf.Max(k.inside, Mathf.Clamp01((1f - d) * rx));
		k.outline = Mathf.Max(k.outline, Mathf.Clamp01((1.18f - d) * rx * 0.85f));
	}

	private static Sprite MakeSprite(int size, System.Func<int, int, Color> pixel, Vector4 border = default)
	{
		Texture2D tex = new(size, size, TextureFormat.RGBA32, false)
		{
			wrapMode = TextureWrapMode.Clamp,
			filterMode = FilterMode.Bilinear
		};
		// Colours are stored row-major from the bottom row up, the order SetPixels reads them in.
		Color[] colors = new Color[size * size];
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++)
				colors[y * size + x] = pixel(x, y);
		tex.SetPixels(colors);
		// Apply uploads the pixels to the GPU, and without it the sprite would show none of them.
		tex.Apply();
		// The pivot is centred at 100 pixels per unit. The default zero border leaves the paw,
		// heart and triangle unsliced.
		return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
	}
}
