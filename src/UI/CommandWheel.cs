/*
 * Runs a hold-to-open radial menu of seven pig orders, driven by a static per-frame check and then
 * by the window's own Update. Tick parses the configured key and checks that the player is alive,
 * the cursor is locked and no other window is open. TargetsFor then picks either the single pig
 * under the crosshair or all of the player's pigs. Show fills the wedges for those targets,
 * highlights them and opens the window. While it is open, mouse movement moves a virtual pointer
 * whose direction picks a wedge, and releasing the key or clicking sends that wedge's order to
 * every target before the window closes.
 */
using System.Collections.Generic;
using System.Linq;
using GuineaPigsAndTreats.Pigs;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GuineaPigsAndTreats.UI;

/// <summary>
/// The radial command list. Holding the command key opens it with the mouse locked; the pointer
/// is read by its direction from the middle, and releasing the key or clicking commands the
/// hovered wedge.
/// </summary>
internal sealed class CommandWheel : MenuWindow
{
    /// <summary>
    /// The parsed command key. Key.None means the text did not parse, and Tick then never opens the
    /// wheel.
    /// </summary>
    private static Key s_key = Key.H;
    /// <summary>
    /// The config text that s_key was last parsed from. Its starting value differs from any
    /// ordinary key name, so the first RefreshKey call parses.
    /// </summary>
    private static string s_parsedKey = "\0";

    /// <summary>
    /// Sprites by icon name. A file that failed to load is stored as null, so it is not loaded
    /// again.
    /// </summary>
    private static readonly Dictionary<string, Sprite> s_icons = new();

    private sealed class Item
    {
        public Image Wedge;
        public Image Icon;
        public TextMeshProUGUI Label;
        public PigCommand Command;
        public bool Enabled;
    }

    /// <summary>
    /// One slot per wedge. The wedge at index i is centred i * 360/7 degrees clockwise from the
    /// top, and Show and the hover maths both depend on that order.
    /// </summary>
    private readonly Item[] _items = new Item[7];
    private readonly List<GuineaPig> _targets = new();
    /// <summary>
    /// Index of the wedge under the pointer, or -1 while the pointer is inside the middle disc.
    /// </summary>
    private int _hovered = -1;

    private Canvas _canvas;
    private RectTransform _portraits;
    private TextMeshProUGUI _names;
    private TextMeshProUGUI _chosen;
    private TextMeshProUGUI _hint;
    private RectTransform _paw;
    /// <summary>
    /// A virtual pointer in canvas units, measured from the wheel's centre. The real cursor stays
    /// locked and hidden, so only mouse deltas move this.
    /// </summary>
    private Vector2 _pointer;
    /// <summary>
    /// The frame Show ran on. Update uses it to ignore a key release on that same frame.
    /// </summary>
    private int _openedFrame;

    public override bool openOnStart => false;
    public override bool closeOnPause => true;
    public override bool closeOnUICancel => true;
    public override bool blocksPlayerInput => true;
    public override bool showCursorWhileOpen => false;
    public override bool selectOnOpen => false;

    /// <summary>
    /// Created on first use and reused for every later opening.
    /// </summary>
    private static CommandWheel s_instance;

    public static bool IsActive => s_instance != null && s_instance.isOpen;

    public static void Tick()
    {
        RefreshKey();
        var keyboard = Keyboard.current;
        // Only a fresh press opens the wheel. Holding the key does nothing more, and Update
        // handles the release.
        if (s_key == Key.None || keyboard == null || !keyboard[s_key].wasPressedThisFrame) return;
        if (IsActive) return;

        var local = Character.localCharacter;
        if (local == null || local.data.dead) return;
        if (Cursor.lockState != CursorLockMode.Locked) return;
        if (GUIManager.instance != null && GUIManager.instance.windowBlockingInput) return;
        if (PettingWindow.IsActive || PigCreatorWindow.IsOpenNow) return;
        if (PigMenuWindow.Instance != null && PigMenuWindow.Instance.isOpen) return;

        var mine = PigSummoner.MyPigs().ToList();
        // With no pigs, a message names the summon key instead, and no window is created.
        if (mine.Count == 0) { PigSummoner.ShowMessage(Lang.Get("wheel.no_pigs", ("key", Plugin.SummonKey.Value.ToUpperInvariant()))); return; }
        s_instance ??= Create();
        s_instance.Show(TargetsFor(mine));
    }

    // The key may be changed in the config while the game is running - re-read it then.
    private static void RefreshKey()
    {
        var text = Plugin.CommandKey.Value;
        // Parsing is skipped while the config text is unchanged, so the cost per frame is one
        // string comparison.
        if (text == s_parsedKey) return;
        s_parsedKey = text;
        s_key = System.Enum.TryParse(text.Trim(), ignoreCase: true, out Key key) ? key : Key.None;
    }

    // One targeted pig takes the wheel for itself, so they can be told apart; otherwise all
    // your pigs obey.
    private static List<GuineaPig> TargetsFor(List<GuineaPig> mine)
    {
        var camera = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
        GuineaPig aimed = null;
        if (camera != null)
        {
            const float maxRange = 40f;
            // The smallest angle found so far. The pig closest to the crosshair's direction wins,
            // not the nearest pig.
            float bestAim = float.MaxValue;
            var origin = camera.transform.position;
            foreach (var pig in mine)
            {
                if (pig.IsRiding) continue;
                var to = pig.Center() - origin;
                float distance = to.magnitude;
                // Pigs beyond 40 units, or almost at the camera where the direction is undefined,
                // cannot be aimed at.
                if (distance > maxRange || distance < 0.01f) continue;

                float off = Vector3.Angle(camera.transform.forward, to);
                // The aiming cone is the pig's apparent half-size, never narrower than 5 degrees.
                // For example, size factor 1 at 2 units gives atan2(0.35, 2) ≈ 9.9°. At 10 units
                // that becomes ≈ 2.0°, so the 5° floor applies.
                float angularHalf = Mathf.Max(5f, Mathf.Atan2(0.35f * pig.SizeFactor, distance) * Mathf.Rad2Deg);
                if (off >= angularHalf || off >= bestAim) continue;

                // A pig on the other side of a wall is never what the player means.
                if (Physics.Linecast(origin, pig.Center(), LayerMask.GetMask("Terrain", "Map"), QueryTriggerInteraction.Ignore)) continue;

                aimed = pig; bestAim = off;
            }
        }
        // If no pig passes every test, the order goes to all of the player's pigs, riders
        // included.
        return aimed != null ? new List<GuineaPig> { aimed } : mine;
    }

    // ------------------------------------------------------------------ artwork

    private static Sprite Icon(string name)
    {
        if (s_icons.TryGetValue(name, out var ready)) return ready;
        // Icons are PNGs in UI/Commands beside the plugin assembly. An unknown location falls back
        // to a relative path.
        var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(CommandWheel).Assembly.Location) ?? "",
                                          "UI", "Commands", name + ".png");

        var texture = PigAssets.LoadTexture(path, "GuineaPigs command " + name);

        Sprite sprite = null;
        if (texture != null)
        {
            texture.wrapMode = TextureWrapMode.Clamp;
            // A sprite of the whole texture, with its pivot in the centre.
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }
        return s_icons[name] = sprite;
    }

    // ------------------------------------------------------------------ building

    private const float Outer = 300f;
    /// <summary>
    /// Radius of the dead zone where nothing is hovered. It equals the radius of the 224-wide
    /// Middle disc.
    /// </summary>
    private const float Inner = 112f;
    /// <summary>
    /// Distance of each item's icon and label from the centre, halfway across the ring.
    /// </summary>
    private const float ItemRadius = 202f;
    /// <summary>
    /// The pointer is clamped to this radius so it stays on the face of the wheel.
    /// </summary>
    private const float PointerRadius = 284f;

    private static Vector2 Rotate(Vector2 v, float degrees)
    {
        // The angle is negated so that positive degrees turn clockwise from the top, the same
        // convention Update's Atan2(x, y) uses. For example, Rotate((0, 202), 90) gives (202, 0),
        // straight to the right.
        float radians = -degrees * Mathf.Deg2Rad;
        return new Vector2(v.x * Mathf.Cos(radians) - v.y * Mathf.Sin(radians), v.x * Mathf.Sin(radians) + v.y * Mathf.Cos(radians));
    }

    private static CommandWheel Create()
    {
        var canvas = UiKit.CreateCanvas("GuineaPigCommandWheel", 560);
        var window = canvas.gameObject.AddComponent<CommandWheel>();
        window._canvas = canvas;
        // Build must run before Show, which writes into the _items slots it fills.
        window.Build((RectTransform)canvas.transform);
        return window;
    }

    private static Image Disc(Transform parent, string name, float diameter, Color colour)
    {
        var part = UiKit.Rect(parent, name);
        part.sizeDelta = new Vector2(diameter, diameter);
        var image = part.gameObject.AddComponent<Image>();
        image.sprite = UiKit.LargeCircleSprite;
        image.color = colour;
        image.raycastTarget = false;
        return image;
    }

    private void Build(RectTransform root)
    {
        var wheel = UiKit.Rect(root, "Wheel");
        wheel.anchorMin = wheel.anchorMax = new Vector2(0.5f, 0.5f);
        wheel.sizeDelta = Vector2.zero;

        // Children draw in creation order, so each later part sits on top of the ones before it.
        Disc(wheel, "Rim", 614f, UiKit.BadgeRing);
        Disc(wheel, "Face", 600f, UiKit.Paper);

        int count = _items.Length;
        float step = 360f / count;
        var wedges = new Image[count];
        for (int i = 0; i < count; i++)
        {
            var wedge = Disc(wheel, $"Wedge{i}", 592f, UiKit.Accent);
            wedge.type = Image.Type.Filled;
            wedge.fillMethod = Image.FillMethod.Radial360;
            wedge.fillOrigin = (int)Image.Origin360.Top;
            wedge.fillClockwise = true;
            // Each wedge is a full disc filled clockwise from the top for 1/7 of a turn, about
            // 51.4°.
            wedge.fillAmount = 1f / count;
            // The rotation starts the fill half a step early, so wedge i spans i*step ± step/2.
            // Wedge 0, for example, covers −25.7° to +25.7° around the top.
            wedge.rectTransform.localEulerAngles = new Vector3(0f, 0f, -(i * step - step / 2f));
            wedges[i] = wedge;
        }
        for (int i = 0; i < count; i++)
        {
            // The spokes land on the folds between the wedges.
            var line = UiKit.Rect(wheel, $"Line{i}");
            line.pivot = new Vector2(0.5f, 0f);
            line.sizeDelta = new Vector2(3f, 182f);
            line.localEulerAngles = new Vector3(0f, 0f, -(i * step - step / 2f));
            // Pivoted at their base and starting 115 out, the spokes run to 297, just inside the
            // 300-radius face. Their inner ends are hidden under MiddleRim.
            line.anchoredPosition = Rotate(new Vector2(0f, 115f), i * step - step / 2f);
            var lineImage = line.gameObject.AddComponent<Image>();
            lineImage.color = new Color(UiKit.Ink.r, UiKit.Ink.g, UiKit.Ink.b, 0.18f);
            lineImage.raycastTarget = false;
        }

        for (int i = 0; i < count; i++)
        {
            var item = UiKit.Rect(wheel, $"Item{i}");
            item.sizeDelta = new Vector2(160f, 130f);
            // Items sit at the middle angle of their wedges, not on the folds.
            item.anchoredPosition = Rotate(new Vector2(0f, ItemRadius), i * step);

            var icon = UiKit.Rect(item, "Icon");
            icon.sizeDelta = new Vector2(76f, 76f);
            icon.anchoredPosition = new Vector2(0f, 25f);
            var image = icon.gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;

            var text = UiKit.Text(item, "", 21f, UiKit.Ink, TextAlignmentOptions.Top);
            text.rectTransform.sizeDelta = new Vector2(156f, 50f);
            text.rectTransform.anchoredPosition = new Vector2(0f, -45f);
            text.textWrappingMode = TextWrappingModes.Normal;
            text.lineSpacing = -12f;
            text.enableAutoSizing = true;
            text.fontSizeMin = 14f;
            text.fontSizeMax = 21f;

            _items[i] = new Item { Wedge = wedges[i], Icon = image, Label = text };
        }

        // Drawn after the wedges and labels, these discs cover the wedges' inner parts, so a
        // highlight appears as a ring segment.
        Disc(wheel, "MiddleRim", 234f, UiKit.BadgeRing);
        Disc(wheel, "Middle", 224f, UiKit.Paper);

        _portraits = UiKit.Rect(wheel, "Portraits");
        _portraits.anchoredPosition = new Vector2(0f, 34f);
        _portraits.sizeDelta = new Vector2(200f, 84f);

        _names = UiKit.Text(wheel, "", 19f, UiKit.Accent, TextAlignmentOptions.Center);
        _names.rectTransform.sizeDelta = new Vector2(190f, 30f);
        _names.rectTransform.anchoredPosition = new Vector2(0f, -30f);
        _names.enableAutoSizing = true;
        _names.fontSizeMin = 12f;
        _names.fontSizeMax = 19f;

        _chosen = UiKit.Text(wheel, "", 24f, UiKit.Ink, TextAlignmentOptions.Center);
        _chosen.rectTransform.sizeDelta = new Vector2(196f, 44f);
        _chosen.rectTransform.anchoredPosition = new Vector2(0f, -62f);
        _chosen.textWrappingMode = TextWrappingModes.Normal;
        _chosen.enableAutoSizing = true;
        _chosen.fontSizeMin = 13f;
        _chosen.fontSizeMax = 24f;

        var hintBack = UiKit.Panel(wheel, "HintBack", new Color(0.12f, 0.08f, 0.05f, 0.6f));
        hintBack.raycastTarget = false;
        hintBack.rectTransform.sizeDelta = new Vector2(700f, 76f);
        hintBack.rectTransform.anchoredPosition = new Vector2(0f, -362f);
        _hint = UiKit.Text(hintBack.rectTransform, "", 20f, new Color(1f, 0.95f, 0.85f), TextAlignmentOptions.Center);
        UiKit.Stretch(_hint.rectTransform);
        _hint.textWrappingMode = TextWrappingModes.Normal;
        _hint.enableAutoSizing = true;
        _hint.fontSizeMin = 13f;
        _hint.fontSizeMax = 20f;
        _hint.margin = new Vector4(16f, 4f, 16f, 4f);

        _paw = UiKit.Rect(wheel, "Paw");
        _paw.sizeDelta = new Vector2(46f, 46f);
        var mark = _paw.gameObject.AddComponent<Image>();
        mark.sprite = UiKit.PawSprite;
        mark.color = new Color(UiKit.Ink.r, UiKit.Ink.g, UiKit.Ink.b, 0.85f);
        mark.raycastTarget = false;
    }

    // ------------------------------------------------------------------ showing

    private void Show(List<GuineaPig> targets)
    {
        _targets.Clear();
        _targets.AddRange(targets);
        _pointer = Vector2.zero;
        _hovered = -1;
        // Update compares against this frame, because the key that opened the wheel is still down
        // on this frame and must not count as a release.
        _openedFrame = Time.frameCount;

        // Targets is never empty here, because Tick only opens the wheel with at least one pig.
        // These flags are true only when every target shares the state.
        bool riding = _targets.All(p => p.IsRiding);
        bool inBasket = _targets.All(p => p.IsHeldInBasket);

        // Come and the basket order stay enabled while riding. The other orders are greyed out
        // only when every target is riding.
        SetItem(0, PigCommand.Come, "cmd.come", "come", true);
        SetItem(1, PigCommand.Lie, "viewer.lie", "lie", !riding);
        SetItem(2, PigCommand.Sleep, "viewer.sleep", "sleep", !riding);
        // Wedge 3 switches between putting pigs in the basket and taking them out, depending on
        // whether all targets are already in it.
        SetItem(3, inBasket ? PigCommand.BasketOut : PigCommand.BasketIn,
                    inBasket ? "cmd.basket_out" : "cmd.basket_in", inBasket ? "basket_out" : "basket_in", true);
        SetItem(4, PigCommand.Popcorn, "viewer.popcorn", "popcorn", !riding);
        SetItem(5, PigCommand.Beg, "viewer.beg", "beg", !riding);
        SetItem(6, PigCommand.Groom, "viewer.groom", "groom", !riding);

        ShowPortraits();
        _names.text = UiKit.KeepKoreanWords(string.Join(Lang.Get("punct.list"), _targets.Select(p => Lang.PigName(p.Def))));
        _chosen.text = "";

        var key = Plugin.CommandKey.Value.Trim().ToUpperInvariant();
        _hint.text = UiKit.KeepKoreanWords(Lang.Get("wheel.hint", ("key", key)) + "\n" + Lang.Get("wheel.look_hint"));

        UiKit.ApplyGameFont(gameObject);
        // Highlights stay on until OnClose clears them.
        foreach (var pig in _targets) pig.Visual.SetHighlighted(true);

        // Refresh runs before Open so the first visible frame already shows the reset pointer and
        // no hover.
        Refresh();
        Open();
    }

    private void SetItem(int index, PigCommand command, string labelKey, string icon, bool enabled)
    {
        var item = _items[index];
        item.Command = command;
        item.Enabled = enabled;
        item.Label.text = UiKit.KeepKoreanWords(Lang.Get(labelKey));
        // A missing icon hides the Image, so no blank square is drawn and the label alone marks
        // the wedge.
        item.Icon.sprite = Icon(icon);
        item.Icon.enabled = item.Icon.sprite != null;
    }

    private void ShowPortraits()
    {
        // Portraits from the previous opening are removed before the new row is built.
        for (int i = _portraits.childCount - 1; i >= 0; i--) Object.Destroy(_portraits.GetChild(i).gameObject);

        int count = _targets.Count;
        // Portraits shrink as the group grows: 84 for one pig, 72 for two and 56 for more. Nothing
        // else limits the row's width.
        float size = count == 1 ? 84f : count == 2 ? 72f : 56f;
        const float gap = 8f;
        float width = count * size + (count - 1) * gap;
        for (int i = 0; i < count; i++)
        {
            var def = _targets[i].Def;
            var portrait = UiKit.Rect(_portraits, "Portrait_" + def.Key);
            portrait.sizeDelta = new Vector2(size, size);
            // The row is centred on zero. For three pigs, width = 3*56 + 2*8 = 184, so the centres
            // are at −64, 0 and 64.
            portrait.anchoredPosition = new Vector2(-width / 2f + size / 2f + i * (size + gap), 0f);
            Texture texture = def.IsCustom ? PigStudio.Portrait(def) : PigAssets.Portrait(def);
            UiKit.Portrait(portrait, texture, PigStudio.BadgeColour(def));
        }
    }

    // ------------------------------------------------------------------ picking

    public override void Update()
    {
        base.Update();
        if (!isOpen) return;

        // Unity's null check also catches pigs destroyed while the wheel is open.
        _targets.RemoveAll(p => p == null);
        var keyboard = Keyboard.current;
        // The wheel closes without giving an order if no targets are left or the player is gone or
        // dead.
        if (_targets.Count == 0 || keyboard == null || Character.localCharacter == null || Character.localCharacter.data.dead)
        {
            Close();
            return;
        }

        // The pointer's travel is scaled to the window so it reads the same at any size,
        // and held inside the disc.
        var mouse = Mouse.current;
        if (mouse != null)
        {
            // Dividing by the canvas scale turns screen pixels into canvas units. A zero scale is
            // treated as 1 to avoid dividing by zero.
            float scale = _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
            _pointer += mouse.delta.ReadValue() / scale;
            if (_pointer.magnitude > PointerRadius) _pointer = _pointer.normalized * PointerRadius;
        }

        if (_pointer.magnitude > Inner)
        {
            // Atan2(x, y) measures clockwise from the top, matching the wedge layout, and values
            // below zero are moved into 0 to 360.
            float angle = Mathf.Atan2(_pointer.x, _pointer.y) * Mathf.Rad2Deg;
            if (angle < 0f) angle += 360f;
            // Rounding picks the wedge whose centre is nearest, and % wraps the last half-wedge
            // back to 0. For example, 350° / 51.43 ≈ 6.8, which rounds to 7, and 7 % 7 gives wedge
            // 0. For 30°, 0.58 rounds to 1.
            _hovered = Mathf.RoundToInt(angle / (360f / _items.Length)) % _items.Length;
        }
        else
        {
            _hovered = -1;
        }

        Refresh();

        // Releasing the key or clicking commands the hovered wedge.
        bool released = Time.frameCount > _openedFrame && !keyboard[s_key].isPressed;
        bool clicked = mouse != null && mouse.leftButton.wasPressedThisFrame;
        // The non-short-circuit | evaluates both tests, and either one gives the order and closes
        // the wheel.
        if (released | clicked)
        {
            // Choose does nothing if the hover is empty or disabled, so releasing in the middle
            // just closes the wheel.
            Choose();
            Close();
        }
    }

    public override void OnClose()
    {
        // Targets destroyed meanwhile are skipped, because their highlight went away with them.
        foreach (var target in _targets) if (target != null) target.Visual.SetHighlighted(false);
    }

    private void Refresh()
    {
        for (int i = 0; i < _items.Length; i++)
        {
            var item = _items[i];
            // A disabled wedge never lights up, even when the pointer is over it.
            bool isHover = i == _hovered && item.Enabled;
            item.Wedge.enabled = isHover;
            // Disabled items keep their colour at 35% opacity. Hovered ones turn white to stand
            // out on the accent wedge.
            float a = item.Enabled ? 1f : 0.35f;
            var colour = isHover ? Color.white : UiKit.Ink;
            item.Icon.color = new Color(colour.r, colour.g, colour.b, a);
            item.Label.color = new Color(colour.r, colour.g, colour.b, a);
        }
        bool chosen = _hovered >= 0 && _items[_hovered].Enabled;
        _chosen.text = chosen ? _items[_hovered].Label.text : "";
        _paw.anchoredPosition = _pointer;
    }

    private void Choose()
    {
        if (_hovered < 0 || !_items[_hovered].Enabled) return;

        var command = _items[_hovered].Command;
        // Each target is told separately, and only the pigs whose Command returns true are kept
        // for the message.
        var chosen = _targets.Where(p => p.Command(command)).ToList();

        // Only the basket-in order shows a message. It names the pig when exactly one obeyed and
        // uses a group text otherwise.
        if (chosen.Count > 0 && command == PigCommand.BasketIn)
            PigSummoner.ShowMessage(chosen.Count == 1
                ? Lang.ForPig(chosen[0].Def, "msg.basket_held")
                : Lang.Get("msg.basket_held_all"));
    }
}
