/*
 * Runs one reusable petting session against a single guinea pig. Begin builds the canvas window
 * once, and StartSession resets all scoring state, places the paw on the pig's projected back line
 * and opens the window. Each Update first checks the exit conditions, then reads pointer motion
 * and keeps the paw in a corridor around the line. It then scores the stroke, animates the paw,
 * guide arrow and hearts, throttles purr updates to the pig and evaluates mood last. Exits from
 * Update go through End, which clears the pig before closing so OnClose does not repeat the stop
 * message, and stamps the time that the restart cooldown reads.
 */
using System.Collections.Generic;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.Visuals;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GuineaPigsAndTreats.UI;

/// <summary>
/// Full-screen coaching window opened by an intentional petting key press.
/// A glowing hand travels along the live camera-aligned head-to-rear line.
/// Smooth strokes with the fur raise contentment, strokes against the fur or too fast irritate,
/// and too many bad strokes make a biting guinea pig nip.
/// </summary>
internal sealed class PettingWindow : MenuWindow
{
    /// <summary>
    /// World distance between the player's center and the pig's center; beyond it Update ends the
    /// session.
    /// </summary>
    private const float MaxPettingDistance = 2.8f;

    /// <summary>
    /// In screen heights per second. A stroke at this speed has speedRatio 1 and speedFit 1; at 0.7
    /// (ratio 2), ln 2 squared is 0.48, divided by 0.72 gives 0.67, so speedFit is exp(-0.67),
    /// about 0.51.
    /// </summary>
    private const float IdealStrokeSpeed = 0.35f;
    /// <summary>
    /// Any stroke faster than this adds (speed - 1.3) * 1.5 to the bad score, whatever its
    /// direction.
    /// </summary>
    private const float TooFastSpeed = 1.3f;
    /// <summary>
    /// Minimum gap between purr updates; a purr change above 0.08 is sent sooner.
    /// </summary>
    private const float NetworkInterval = 0.2f;

    // Restart gate so a second session cannot open right after closing.
    private const float RestartCooldown = 0.4f;
    /// <summary>
    /// At IdealStrokeSpeed 0.35 this is 0.875 screen heights per second: slower pulls against the
    /// fur lift the paw, faster ones score as bad.
    /// </summary>
    private const float CalmReturnRatio = 2.5f;
    /// <summary>
    /// Renewed on every calm-return frame, so the paw stays up until 0.3 s after the last one.
    /// </summary>
    private const float LiftHoldSeconds = 0.3f;
    /// <summary>
    /// WarnAt is the irritation that triggers the chatter warning on pigs that may nip;
    /// WarningSeconds is the grace after that warning before a nip can happen.
    /// </summary>
    private const float WarnAt = 0.5f, WarningSeconds = 1.8f;
    /// <summary>
    /// Both are measured on the _elapsed clock; the tip also extends the guide arrow to its own
    /// end.
    /// </summary>
    private const float GuideSeconds = 4f, AgainstFurTipSeconds = 3.5f;

    /// <summary>
    /// Created by the first Begin and reused for every later session.
    /// </summary>
    private static PettingWindow? s_instance;
    /// <summary>
    /// Starting at -10 makes CanStart true from the first frame.
    /// </summary>
    private static float s_lastEnded = -10f;
    /// <summary>
    /// Null whenever no session runs; Update ends the session if it finds it null.
    /// </summary>
    private GuineaPig? _pig;
    /// <summary>
    /// Lets Update ignore the interact press that opened the window.
    /// </summary>
    private int _startFrame;
    private RectTransform? _canvasRect, _hand, _guide, _heartLayer;
    private Image? _handImage, _guideImage;
    private TextMeshProUGUI? _hint;
    /// <summary>
    /// _handScreen is the paw in screen pixels; _lastDelta is the previous scoring frame's pointer
    /// delta, used for smoothness.
    /// </summary>
    private Vector2 _handScreen, _lastDelta;
    /// <summary>
    /// _contentment stays in 0..1, _irritation only has a floor of 0, and _recentBad is a 0..1
    /// short-term memory of bad strokes.
    /// </summary>
    private float _contentment, _irritation, _recentBad;
    private float _elapsed, _blissTime;
    private bool _blissAnnounced;
    private float _nextNetwork, _nextHeart;
    private bool _lifted;
    /// <summary>
    /// _handLift is 1 when raised and 0 when pressed; _warnedAt is -1 while no warning is pending.
    /// </summary>
    private float _liftedUntil, _handLift = 1f, _warnedAt = -1f;
    private float _guideUntil, _tipUntil, _nextTip;
    /// <summary>
    /// Caches the shown key so the text is only rebuilt when the key changes.
    /// </summary>
    private string _hintKey = "";
    /// <summary>
    /// Each heart with its spawn time on the unscaled clock.
    /// </summary>
    private readonly List<(RectTransform rt, Image img, float time)> _hearts = new();
    /// <summary>
    /// Starts at -1 so the first Update always sends, since any purr in 0..1 differs from it by
    /// more than 0.08.
    /// </summary>
    private float _sentPurr = -1f;
    public static bool IsActive => s_instance != null && s_instance.isOpen;

    /// <summary>False while open or within the post-close cooldown.</summary>
    public static bool CanStart => !IsActive && Time.time - s_lastEnded > RestartCooldown;

    /// <summary>
    /// The paw is driven by raw pointer deltas, so the window needs no cursor, no selection, and
    /// blocks other player input.
    /// </summary>
    public override bool openOnStart => false;
    public override bool closeOnPause => true;
    public override bool blocksPlayerInput => true;
    public override bool showCursorWhileOpen => false;
    public override bool selectOnOpen => false;

    public static void Begin(GuineaPig pig)
    {
        // Builds the window on the first call only.
        s_instance ??= Create();
        s_instance.StartSession(pig);
    }

    private static PettingWindow Create()
    {
        var canvas = UiKit.CreateCanvas("GuineaPigPetting", 550);
        var w = canvas.gameObject.AddComponent<PettingWindow>();
        w.Build((RectTransform)canvas.transform);
        return w;
    }

    private void Build(RectTransform root)
    {
        _canvasRect = root;

        // Created first so hearts draw behind the guide and paw, which come later in sibling
        // order.
        _heartLayer = UiKit.Rect(root, "Hearts");
        UiKit.Stretch(_heartLayer);

        _guide = UiKit.Rect(root, "StrokeGuide");
        // Bottom-left anchors make anchoredPosition relative to the canvas corner; UpdateHand and
        // UpdateGuide add half the canvas size to center-relative local points to match.
        _guide.anchorMin = _guide.anchorMax = Vector2.zero;
        _guideImage = _guide.gameObject.AddComponent<Image>();
        _guideImage.sprite = UiKit.ArrowSprite;
        _guideImage.raycastTarget = false;

        _hand = UiKit.Rect(root, "Hand");
        _hand.anchorMin = _hand.anchorMax = Vector2.zero;
        _hand.sizeDelta = new Vector2(84f, 84f);
        _handImage = _hand.gameObject.AddComponent<Image>();
        _handImage.sprite = UiKit.PawSprite;
        _handImage.raycastTarget = false;

        var hintBack = UiKit.Panel(root, "HintBack", new Color(0.12f, 0.08f, 0.05f, 0.55f));
        var hintRt = hintBack.rectTransform;
        hintRt.anchorMin = hintRt.anchorMax = new Vector2(0.5f, 0f);
        hintRt.pivot = new Vector2(0.5f, 0f);
        hintRt.anchoredPosition = new Vector2(0f, 150f);
        hintRt.sizeDelta = new Vector2(1000f, 56f);
        _hint = UiKit.Text(hintRt, Lang.Get("petting.hint"), 26f,
            new Color(1f, 0.95f, 0.85f), TextAlignmentOptions.Center);
        UiKit.Stretch(_hint.rectTransform);
        // Text shrinks down to 17 so longer translations fit the 1000-wide bar.
        _hint.enableAutoSizing = true;
        _hint.fontSizeMin = 17f;
        _hint.fontSizeMax = 26f;
        _hint.margin = new Vector4(16f, 0f, 16f, 0f);
    }

    private void StartSession(GuineaPig pig)
    {
        _pig = pig;
        _startFrame = Time.frameCount;
        // Contentment starts just above zero; every field is reset because the window instance is
        // reused.
        _contentment = 0.05f; _irritation = 0f; _recentBad = 0f; _elapsed = 0f;
        _blissTime = 0f; _blissAnnounced = false; _sentPurr = -1f; _lastDelta = Vector2.zero;
        _lifted = false; _liftedUntil = 0f; _handLift = 1f; _warnedAt = -1f;
        // Arrow shows for the first 4 s; tip timers reset so the first stroke against the fur
        // shows the tip at once.
        _guideUntil = GuideSeconds; _tipUntil = 0f; _nextTip = 0f;
        ClearHearts();
        UiKit.ApplyGameFont(gameObject);
        _hintKey = "petting.hint";
        // Resets the hint because a previous session may have ended on the against-fur tip.
        _hint!.text = UiKit.KeepKoreanWords(Lang.Get(_hintKey));

        if (TryGetStrokeLine(out var startScreen, out _))
        {
            _handScreen = startScreen;
        }
        else
        {
            // If the back line cannot be projected, the paw starts at screen center; Update then
            // ends the session on the same check.
            _handScreen = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        }
        Open();
        // Tells the pig petting has begun, with purr 0.
        pig.SendPetting(0f, active: true);
    }

    public override void Update()
    {
        base.Update();
        // base.Update may close the window, for example on pause.
        if (!isOpen) return;

        if (_pig == null || !_pig.CanBePetted || Character.localCharacter == null
            || Character.localCharacter.data.dead)
        {
            End(null);
            return;
        }

        if (Vector3.Distance(Character.localCharacter.Center, _pig.Center()) > MaxPettingDistance)
        {
            End(null);
            return;
        }

        // The activation key itself must not register as immediately leaving.
        if (Time.frameCount > _startFrame + 1
            && CharacterInput.action_interact != null
            && CharacterInput.action_interact.WasPressedThisFrame())
        {
            End(null);
            return;
        }

        if (!TryGetStrokeLine(out var head, out var tail))
        {
            End(null);
            return;
        }
        // Unscaled time keeps petting running regardless of time scale; the floor keeps Score's
        // speed division finite.
        float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
        _elapsed += dt;

        var delta = ReadPointerDelta(dt);
        bool touching = CharacterInput.action_usePrimary != null
                        && CharacterInput.action_usePrimary.IsPressed();

        // Score must run before UpdateHand and UpdateHearts because it sets _lifted for this
        // frame.
        MoveHand(delta, head, tail);
        Score(delta, touching, head, tail, dt);
        UpdateHand(touching && !_lifted, dt);
        UpdateGuide(head, tail);
        UpdateHearts(touching && !_lifted, dt);

        // Contentment up to 0.12 gives no purr, then eases to 1; contentment 0.56 gives
        // InverseLerp 0.5 and purr 0.5.
        float purr = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.12f, 1f, _contentment));
        if (Time.unscaledTime >= _nextNetwork || Mathf.Abs(purr - _sentPurr) > 0.08f)
        {
            _nextNetwork = Time.unscaledTime + NetworkInterval;
            _sentPurr = purr;
            _pig!.SendPetting(purr, active: true);
        }

        // Runs last because it may call End and close the window.
        CheckMood(dt);
    }

    /// <summary>
    /// Mouse motion wins when present. Otherwise a right stick past the 0.02 squared dead zone
    /// moves up to 0.6 screen heights per second as a per-frame delta; on a 1080 screen at 60 fps
    /// that is about 10.8 pixels.
    /// </summary>
    private static Vector2 ReadPointerDelta(float dt)
    {
        var mouse = Mouse.current;
        if (mouse != null)
        {
            var d = mouse.delta.ReadValue();
            if (d.sqrMagnitude > 0f) return d;
        }
        var pad = Gamepad.current;
        if (pad != null)
        {
            var stick = pad.rightStick.ReadValue();
            if (stick.sqrMagnitude > 0.02f)
                return stick * (Screen.height * 0.6f * dt);
        }
        return Vector2.zero;
    }

    /// <summary>
    /// Projects the pig's back endpoints to screen space; fails with no pig or camera, or if either
    /// point has z at or below 0 (behind the camera).
    /// </summary>
    private bool TryGetStrokeLine(out Vector2 head, out Vector2 tail)
    {
        head = tail = default;
        if (_pig == null) return false;
        var cam = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
        if (cam == null) return false;

        var front = cam.WorldToScreenPoint(_pig.Visual.BackFront);
        var rear = cam.WorldToScreenPoint(_pig.Visual.BackRear);
        if (front.z <= 0 || rear.z <= 0) return false;
        head = front;
        tail = rear;
        return true;
    }

    private void MoveHand(Vector2 delta, Vector2 head, Vector2 tail)
    {
        _handScreen += delta;

        // Keep the virtual paw in a generous corridor around the real fur's
        // front-to-rear axis while still preserving the old mouse feel.
        float corridor = Mathf.Max(Vector2.Distance(head, tail) * 0.45f,
                                   Screen.height * 0.035f);
        var closest = ClosestOnSegment(_handScreen, head, tail);
        var offset = _handScreen - closest;
        // Only the distance from the line is clamped; movement along it is kept.
        if (offset.magnitude > corridor)
            _handScreen = closest + offset.normalized * corridor;
    }

    private void UpdateHand(bool touching, float dt)
    {
        // Eases at 8 per second, so a full press or lift takes 0.125 s; lifted means 34 pixels
        // higher, full scale and 75% alpha.
        _handLift = Mathf.MoveTowards(_handLift, touching ? 0f : 1f, dt * 8f);
        float smoothLift = Mathf.SmoothStep(0f, 1f, _handLift);
        // A null camera maps screen points as for a screen-space overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _canvasRect!, _handScreen, null, out var local);
        _hand!.anchoredPosition = local + _canvasRect!.rect.size * 0.5f
            + new Vector2(0f, Mathf.Lerp(10f, 34f, smoothLift));
        _hand.localScale = Vector3.one * Mathf.Lerp(0.9f, 1f, smoothLift);
        _handImage!.color = new Color(1f, 1f, 1f, Mathf.Lerp(1f, 0.75f, smoothLift));
    }

    private void UpdateGuide(Vector2 head, Vector2 tail)
    {
        // Clamped to 1, so the arrow fades out over the last second before _guideUntil.
        float remaining = Mathf.Clamp01(_guideUntil - _elapsed);
        _guide!.gameObject.SetActive(remaining > 0f);
        string key = _elapsed < _tipUntil ? "petting.against_fur" : "petting.hint";
        if (_hintKey != key)
        {
            _hintKey = key;
            _hint!.text = UiKit.KeepKoreanWords(Lang.Get(key));
        }

        if (remaining <= 0f) return;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect!, head, null, out var a);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect!, tail, null, out var b);
        var direction = b - a;
        // The arrow's visible art covers only part of its sprite, so stretch it
        // past the line's length.
        float length = Mathf.Max(direction.magnitude / 0.8f, 60f);
        _guide!.sizeDelta = new Vector2(length,
            Mathf.Clamp(length * 0.4f, 40f, 110f));
        _guide.anchoredPosition = (a + b) * 0.5f + _canvasRect!.rect.size * 0.5f;
        // Turns the sprite's local x axis to run from head to tail.
        _guide.localRotation = Quaternion.Euler(0f, 0f,
            Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
        // Alpha factor between 0.5 and 1, repeating about every 1.26 s.
        float pulse = 0.75f + 0.25f * Mathf.Sin(_elapsed * 5f);
        _guideImage!.color = new Color(1f, 0.95f, 0.82f, 0.6f * remaining * pulse);
    }

    private static Vector2 ClosestOnSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        // t is the projection clamped to 0..1; a degenerate segment returns a.
        float t = ab.sqrMagnitude > 0.001f
            ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return a + ab * t;
    }

    private void Score(Vector2 delta, bool touching, Vector2 head, Vector2 tail, float dt)
    {
        var def = _pig!.Def;
        // When idle, pigs that may nip lose contentment twice as fast.
        float baseDecay = def.MayNip ? 0.06f : 0.03f;

        // The head-to-tail direction counts as with the fur; if the ends are within 1 pixel,
        // screen down is used.
        var up = (tail - head).sqrMagnitude > 1f
            ? (tail - head).normalized : Vector2.down;
        // For example, 20 pixels in 1/60 s on a 1080 screen is about 1.11 screen heights per
        // second.
        float speed = delta.magnitude / dt / Screen.height; // screen heights per second
        float align = delta.sqrMagnitude > 0f ? Vector2.Dot(delta.normalized, up) : 0f;
        float speedRatio = Mathf.Max(speed / IdealStrokeSpeed, 0.01f);

        // A slow pull against the fur reads as returning for the next stroke:
        // the paw lifts for a moment and scores nothing. Stroking with the fur,
        // or a fast pull against it, puts the paw back down.
        if (touching && align < -0.35f && speedRatio < CalmReturnRatio)
        {
            _liftedUntil = _elapsed + LiftHoldSeconds;
        }
        else if (touching && (align > 0.3f || (align < -0.35f && speedRatio >= CalmReturnRatio)))
        {
            _liftedUntil = 0f;
        }
        _lifted = touching && _elapsed < _liftedUntil;

        // Moves under 0.5 pixels count as idle; _lastDelta survives only while the paw stays down,
        // so a brief pause keeps smoothness continuity.
        if (!touching || _lifted || delta.sqrMagnitude < 0.25f)
        {
            _contentment -= baseDecay * dt;
            _irritation = Mathf.Max(0f, _irritation - 0.08f * dt);
            _recentBad = Mathf.Max(0f, _recentBad - 0.5f * dt);
            _lastDelta = touching && !_lifted ? _lastDelta : Vector2.zero;
            return;
        }

        // Gaussian in log speed, so half and double the ideal speed both score about 0.51.
        float speedFit = Mathf.Exp(-Mathf.Pow(Mathf.Log(speedRatio), 2f) / 0.72f);
        float smooth = 1f;
        if (_lastDelta.sqrMagnitude > 1f)
        {
            float angle = Vector2.Angle(_lastDelta, delta); // 0 straight, 180 zigzag
            // A turn of 50 degrees gives smooth 0.5; 100 degrees or more gives 0.
            smooth = 1f - Mathf.Clamp01(angle / 100f);
        }
        _lastDelta = delta;

        float good = align > 0.3f
            ? align * speedFit * (0.4f + 0.6f * smooth) : 0f;

        float bad = 0f;
        if (align < -0.35f)
        {
            // A slow stroke against the fur lifts the paw and returns early, so this only sees
            // speedRatio of at least 2.5, clamped to 3.
            bad += -align * Mathf.Clamp(speedRatio, 0.5f, 3f);
            if (_elapsed >= _nextTip)
            {
                _tipUntil = _elapsed + AgainstFurTipSeconds;
                _guideUntil = Mathf.Max(_guideUntil, _tipUntil);
                // The tip reappears at most every 6.5 s: 3.5 s shown plus 3 s wait.
                _nextTip = _tipUntil + 3f;
            }
        }
        if (speed > TooFastSpeed)
        {
            bad += (speed - TooFastSpeed) * 1.5f;
        }
        // Jerky turns over 70 degrees count only when faster than ideal.
        if (smooth < 0.3f && speed > IdealStrokeSpeed)
        {
            bad += 0.4f;
        }

        _contentment += good * def.PettingGain * 0.2f * dt;
        _contentment -= bad * 0.12f * dt;

        float trust = def.LearnsTrust ? _pig!.Trust : 0f;
        // Full trust halves irritation growth; good strokes slowly calm it.
        _irritation += bad * def.PettingSensitivity * 0.22f * (1f - 0.5f * trust) * dt;
        _irritation -= good * 0.06f * dt;
        // Gains 0.8 per second per unit of bad, capped at 1.
        _recentBad = Mathf.Clamp01(_recentBad + bad * dt * 0.8f);

        _contentment = Mathf.Clamp01(_contentment);
        _irritation = Mathf.Max(0f, _irritation);
    }

    private void CheckMood(float dt)
    {
        var def = _pig!.Def;
        float trust = def.LearnsTrust ? _pig.Trust : 0f;

        // Past its patience, even diligent petting stops pleasing it.
        if (def.PettingPatience > 0f && _elapsed > def.PettingPatience * (1f + 2f * trust))
            _irritation += 0.07f * dt;

        // Bliss needs more than 3 continuous seconds above 0.92 and is announced once per session.
        if (_contentment > 0.92f)
        {
            _blissTime += dt;
            if (_blissTime > 3f && !_blissAnnounced)
            {
                _blissAnnounced = true;
                PigSummoner.ShowMessage(Lang.ForPig(def, "petting.blissful"));
            }
        }
        else _blissTime = 0f;

        // Caution first so the player can stop.
        if (def.MayNip && _warnedAt < 0f && _irritation > WarnAt)
        {
            _warnedAt = _elapsed;
            _pig.Gesture(PigGesture.Chatter, 2.5f);
            PigSummoner.ShowMessage(Lang.ForPig(def, "petting.warning"));
        }
        else if (_warnedAt >= 0f && _irritation < 0.25f)
        {
            _warnedAt = -1f;
        }

        if (_irritation < 1f) return;

        // A nip needs recent bad strokes above 0.25 plus half the trust, and comes at least 1.8 s
        // after the warning; otherwise reaching irritation 1 ends the session calmly.
        if (def.MayNip && _recentBad > 0.25f + 0.5f * trust)
        {
            // Give bad hands one short chance to respond to the warning.
            if (_warnedAt < 0f || _elapsed - _warnedAt < WarningSeconds) return;
            PigSummoner.ShowMessage(Lang.ForPig(def, "petting.nipped"));
            End(GuineaPig.Reaction.Nipped);
        }
        else
        {
            // Non-biters and well-behaved pigs end the session instead of nipping.
            PigSummoner.ShowMessage(Lang.ForPig(def, "petting.had_enough"));
            End(GuineaPig.Reaction.HadEnough);
        }
    }

    private void UpdateHearts(bool touching, float dt)
    {
        // Reward ordinary steady contact as soon as the pig is contented.
        if (touching && _contentment > 0.65f && Time.unscaledTime >= _nextHeart)
        {
            // The interval shrinks from 0.9 s at contentment 0.65 to 0.35 s at 1; at 0.825 it is
            // 0.625 s.
            _nextHeart = Time.unscaledTime + Mathf.Lerp(
                0.9f, 0.35f, Mathf.InverseLerp(0.65f, 1f, _contentment));
            SpawnHeart();
        }

        // Iterates backwards so RemoveAt does not skip entries.
        for (int i = _hearts.Count - 1; i >= 0; i--)
        {
            var (rt, img, born) = _hearts[i];
            float age = Time.unscaledTime - born;
            if (age > 1.4f)
            {
                Destroy(rt.gameObject);
                _hearts.RemoveAt(i);
                continue;
            }
            // Hearts rise 70 units per second with a sway, fade linearly over 1.4 s and grow from
            // 0.6 to 1.1 in their first third of a second.
            rt.anchoredPosition += new Vector2(Mathf.Sin(age * 5f + born) * 20f * dt, 70f * dt);
            img.color = new Color(1f, 1f, 1f, 1f - age / 1.4f);
            rt.localScale = Vector3.one * Mathf.Lerp(0.6f, 1.1f, Mathf.Min(age * 3f, 1f));
        }
    }

    private void SpawnHeart()
    {
        var rt = UiKit.Rect(_heartLayer!, "Heart");
        rt.anchorMin = rt.anchorMax = Vector2.zero;
        rt.sizeDelta = new Vector2(34f, 34f);
        // Paw and hearts share bottom-left anchors, so the paw's position places the heart
        // directly.
        rt.anchoredPosition = _hand!.anchoredPosition + new Vector2(Random.Range(-30f, 30f), 30f);
        var img = rt.gameObject.AddComponent<Image>();
        img.sprite = UiKit.HeartSprite;
        img.raycastTarget = false;
        _hearts.Add((rt, img, Time.unscaledTime));
    }

    private void ClearHearts()
    {
        foreach (var h in _hearts)
            if (h.rt != null) Destroy(h.rt.gameObject);
        _hearts.Clear();
    }

    private void End(GuineaPig.Reaction? reaction)
    {
        var pig = _pig;
        // Cleared before Close so OnClose does not send a second stop message.
        _pig = null;
        s_lastEnded = Time.time;
        ClearHearts();
        if (isOpen) Close();
        if (pig != null)
        {
            pig.SendPetting(0f, active: false);
            // The reaction is sent after the stop message.
            if (reaction.HasValue) pig.React(reaction.Value);
        }
    }

    /// <summary>Fallback if something else closes the window directly.</summary>
    public override void OnClose()
    {
        // Runs when something else closes the window, such as a pause, so the pig is still told
        // petting stopped and the cooldown starts.
        if (_pig != null)
        {
            var pig = _pig;
            _pig = null;
            s_lastEnded = Time.time;
            pig.SendPetting(0f, active: false);
        }
        ClearHearts();
    }
}
