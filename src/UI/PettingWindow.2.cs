/*
 * Runs a petting minigame on a single lazily built overlay canvas. Begin creates the window once
 * and starts a session for a pig. Each open frame, Update checks the exit conditions and reads
 * pointer motion. It moves a paw leashed to the pig's on-screen back line, scores the motion into
 * contentment and irritation, animates hearts and sends a throttled purr level to the pig.
 * CheckMood can end the session with a pig reaction. End and OnClose both clear _pig and stamp
 * s_lastEnded, which CanStart uses to enforce a 0.4 s restart cooldown.
 */
using System.Collections.Generic;
using GuineaPigsAndTreats.Pigs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GuineaPigsAndTreats.UI
{
    /// <summary>Hold primary use and stroke the pig with the mouse or right stick; the gesture becomes purring.</summary>
    internal sealed class PettingWindow : MenuWindow
    {
        const float MaxPettingDistance = 2.8f;
        /// <summary>
        /// Speed is measured in screen heights per second, so a stroke at 0.35 scores best on any
        /// resolution.
        /// </summary>
        const float IdealStrokeSpeed = 0.35f;
        const float TooFastSpeed = 1.3f;
        const float NetworkInterval = 0.2f;
        const float RestartCooldown = 0.4f;

        /// <summary>
        /// One shared instance is reused across sessions; Begin builds it on first use.
        /// </summary>
        static PettingWindow s_instance;
        GuineaPig _pig;
        int _startFrame;
        RectTransform _canvasRect, _hand, _heartLayer;
        Image _handImage;
        TMPro.TextMeshProUGUI _hint;
        readonly List<(RectTransform rect, Image image, float born)> _hearts = new();
        Vector2 _handScreen, _lastDelta;
        /// <summary>
        /// _recentBad is kept in 0..1 and decays at 0.5 per second when idle; it decides whether an
        /// overload ends in a nip. _sentPurr starts at -1 so the first purr differs by more than
        /// 0.08 and is sent at once.
        /// </summary>
        float _contentment, _irritation, _sentPurr = -1f, _recentBad, _elapsed, _blissTime;
        bool _blissAnnounced;
        float _nextNetwork, _nextHeart;
        /// <summary>
        /// Starting at -10 lets CanStart be true right after load, since Time.time minus -10
        /// exceeds the 0.4 s cooldown.
        /// </summary>
        static float s_lastEnded = -10f;

        public static bool IsActive => s_instance != null && s_instance.isOpen;
        public static bool CanStart => !IsActive && Time.time - s_lastEnded > RestartCooldown;
        public override bool openOnStart => false;
        public override bool closeOnPause => true;
        public override bool blocksPlayerInput => true;
        public override bool showCursorWhileOpen => false;
        public override bool selectOnOpen => false;

        public static void Begin(GuineaPig pig)
        {
            if (s_instance is null) s_instance = Create();
            s_instance.StartSession(pig);
        }

        static PettingWindow Create()
        {
            // The hearts layer is created before the hand, so the hand draws on top of the hearts.
            var canvas = UiKit.CreateCanvas("GuineaPigPetting", 550);
            var window = canvas.gameObject.AddComponent<PettingWindow>();
            window.Build((RectTransform)canvas.transform);
            return window;
        }

        void Build(RectTransform root)
        {
            _canvasRect = root;
            _heartLayer = UiKit.Rect(root, "Hearts");
            UiKit.Stretch(_heartLayer);
            _hand = UiKit.Rect(root, "Hand");
            // Zero anchors put the hand in bottom-left canvas coordinates, which UpdateHand relies
            // on.
            _hand.anchorMin = _hand.anchorMax = Vector2.zero;
            _hand.sizeDelta = new Vector2(84f, 84f);
            _handImage = _hand.gameObject.AddComponent<Image>();
            _handImage.sprite = UiKit.PawSprite;
            _handImage.raycastTarget = false;

            var back = UiKit.Panel(root, "HintBack", new Color(0.12f, 0.08f, 0.05f, 0.55f));
            var backRect = back.rectTransform;
            backRect.anchorMin = backRect.anchorMax = new Vector2(0.5f, 0f);
            backRect.pivot = new Vector2(0.5f, 0f);
            backRect.anchoredPosition = new Vector2(0f, 150f);
            backRect.sizeDelta = new Vector2(820f, 56f);
            _hint = UiKit.Text(backRect, Lang.Get("petting.hint"), 26f, new Color(1f, 0.95f, 0.85f),
                TMPro.TextAlignmentOptions.Center);
            UiKit.Stretch(_hint.rectTransform);
        }

        void StartSession(GuineaPig pig)
        {
            _pig = pig;
            _startFrame = Time.frameCount;
            _contentment = 0.05f;
            _irritation = 0f;
            _recentBad = 0f;
            _elapsed = 0f;
            _blissTime = 0f;
            _blissAnnounced = false;
            _sentPurr = -1f;
            _lastDelta = Vector2.zero;
            ClearHearts();
            UiKit.ApplyGameFont(gameObject);
            _hint.text = Lang.Get("petting.hint");
            // The paw starts at the pig's nose end when it is on screen, otherwise at screen
            // centre.
            if (TryGetStrokeLine(out var head, out _)) _handScreen = head;
            else _handScreen = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            Open();
            // Tells the pig that petting has started with zero purr before any scoring happens.
            pig.SendPetting(0f, true);
        }

        public override void Update()
        {
            base.Update();
            if (!isOpen) return;
            if (_pig == null || !_pig.CanBePetted || Character.localCharacter == null ||
                Character.localCharacter.data.dead)
            { End(null); return; }
            if (Vector3.Distance(Character.localCharacter.Center, _pig.Center()) > MaxPettingDistance)
            { End(null); return; }
            // The check skips the opening frame and the one after it, so the interact press that
            // opened the window does not close it at once.
            if (Time.frameCount > _startFrame + 1 && CharacterInput.action_interact != null &&
                CharacterInput.action_interact.WasPressedThisFrame())
            { End(null); return; }
            if (!TryGetStrokeLine(out var head, out var tail)) { End(null); return; }

            // The clamp keeps dt above zero, because Score divides by it to get stroke speed.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
            _elapsed += dt;
            var delta = ReadPointerDelta(dt);
            bool touching = CharacterInput.action_usePrimary != null &&
                            CharacterInput.action_usePrimary.IsPressed();
            MoveHand(delta, head, tail);
            Score(delta, touching, head, tail, dt);
            UpdateHand(touching);
            UpdateHearts(touching, dt);

            // Contentment below 0.12 gives no purr, and the curve eases in and out. For example,
            // contentment 0.56 maps to 0.5 before smoothing and stays 0.5 after it.
            float purr = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.12f, 1f, _contentment));
            // A purr level is sent at least every 0.2 s, and sooner when it jumps by more than
            // 0.08.
            if (Time.unscaledTime >= _nextNetwork || Mathf.Abs(purr - _sentPurr) > 0.08f)
            {
                _nextNetwork = Time.unscaledTime + NetworkInterval;
                _sentPurr = purr;
                _pig.SendPetting(purr, true);
            }
            CheckMood(dt);
        }

        static Vector2 ReadPointerDelta(float dt)
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                // Mouse motion wins whenever the mouse moved this frame; the stick is read only
                // otherwise.
                var d = mouse.delta.ReadValue();
                if (d.sqrMagnitude > 0f) return d;
            }
            var pad = Gamepad.current;
            if (pad != null)
            {
                var s = pad.rightStick.ReadValue();
                // A stick magnitude below about 0.14 is ignored. Full deflection moves 0.6 screen
                // heights per second, about 648 px/s on a 1080-pixel screen.
                if (s.sqrMagnitude > 0.02f) return s * (Screen.height * 0.6f * dt);
            }
            return Vector2.zero;
        }

        // head = nose end, tail = rump end.
        bool TryGetStrokeLine(out Vector2 head, out Vector2 tail)
        {
            head = tail = default;
            if (_pig == null) return false;
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
            if (cam == null) return false;
            Vector3 h = cam.WorldToScreenPoint(_pig.Visual.BackFront);
            Vector3 t = cam.WorldToScreenPoint(_pig.Visual.BackRear);
            // A z value of zero or less means that end of the back is behind the camera, so the
            // line is unusable and Update ends the session.
            if (h.z <= 0f || t.z <= 0f) return false;
            head = h;
            tail = t;
            return true;
        }

        // Hand stays leashed near the pig's back.
        void MoveHand(Vector2 delta, Vector2 head, Vector2 tail)
        {
            _handScreen += delta;
            // The leash is 45% of the back length but never less than 3.5% of screen height. For
            // example, a 200 px back gives a 90 px leash.
            float handLeash = Mathf.Max(Vector2.Distance(head, tail) * 0.45f, Screen.height * 0.035f);
            var onLine = ClosestOnSegment(_handScreen, head, tail);
            var offset = _handScreen - onLine;
            // The paw is pulled back onto the circle of leash radius around its nearest point on
            // the back.
            if (offset.magnitude > handLeash) _handScreen = onLine + offset.normalized * handLeash;
        }

        void UpdateHand(bool touching)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _canvasRect, _handScreen, null, out var local);
            // The local point is relative to the canvas pivot, and adding half the canvas size
            // turns it into the bottom-left coordinates of the zero anchors when that pivot is
            // centred. The paw is lifted 34 px when hovering and 10 px when pressing.
            _hand.anchoredPosition = local + _canvasRect.rect.size * 0.5f + new Vector2(0f, touching ? 10f : 34f);
            _hand.localScale = Vector3.one * (touching ? 0.9f : 1f);
            _handImage.color = touching ? Color.white : new Color(1f, 1f, 1f, 0.75f);
        }

        static Vector2 ClosestOnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // The projection is clamped to the segment. When the head and tail nearly coincide,
            // the head point is returned.
            float t = ab.sqrMagnitude > 0.001f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return a + ab * t;
        }

        // Stroke from head to tail at an easy pace to build contentment.
        // Against the grain, too fast or jerky direction changes irritate; idle touch lets contentment fade.
        void Score(Vector2 delta, bool touching, Vector2 head, Vector2 tail, float dt)
        {
            var def = _pig.Def;
            float decay = def.MayNip ? 0.06f : 0.03f;
            // Motion under 0.5 px counts as idle. Direction memory is kept while still pressing,
            // so a pause mid-stroke does not count as a new stroke.
            if (!touching || delta.sqrMagnitude < 0.25f)
            {
                _contentment -= decay * dt;
                _irritation = Mathf.Max(0f, _irritation - 0.08f * dt);
                _recentBad = Mathf.Max(0f, _recentBad - 0.5f * dt);
                _lastDelta = touching ? _lastDelta : Vector2.zero;
                return;
            }
            // The stroke direction runs from head to tail, with straight down as a fallback when
            // both ends lie within 1 px.
            var along = (tail - head).sqrMagnitude > 1f ? (tail - head).normalized : Vector2.down;
            float speed = delta.magnitude / dt / Screen.height; // screen heights per second
            float along01 = Vector2.Dot(delta.normalized, along);
            float ratio = Mathf.Max(speed / IdealStrokeSpeed, 0.01f);
            // This is a log-normal bell around the ideal speed. Ratio 1 scores 1, and ratio 2
            // scores exp(-0.693²/0.72), about 0.51, as does ratio 0.5.
            float good = Mathf.Exp(-Mathf.Pow(Mathf.Log(ratio), 2f) / 0.72f);
            float newStroke = 1f;
            if (_lastDelta.sqrMagnitude > 1f)
                newStroke = 1f - Mathf.Clamp01(Vector2.Angle(_lastDelta, delta) / 100f);
            _lastDelta = delta;

            // Only motion within about 73° of head-to-tail counts. A straight, ideal-speed stroke
            // gives 1.0, and a sharp turn still gives 0.4.
            float contentmentGain = along01 > 0.3f
                ? along01 * good * (RestartCooldown + 0.6f * newStroke)
                : 0f;

            float irritationRate = 0f;
            // Against-the-grain motion adds irritation that scales with speed ratio, clamped to
            // 0.5..3. Over 1.3 screen heights per second adds 1.5 per extra unit, and a turn over
            // 70° above ideal speed adds 0.4.
            if (along01 < -0.35f) irritationRate += -along01 * Mathf.Clamp(ratio, 0.5f, 3f);
            if (speed > TooFastSpeed) irritationRate += (speed - TooFastSpeed) * 1.5f;
            if (newStroke < 0.3f && speed > IdealStrokeSpeed) irritationRate += RestartCooldown;

            // With PettingGain 1, a perfect stroke raises contentment by 0.2 per second.
            _contentment += contentmentGain * def.PettingGain * NetworkInterval * dt;
            _contentment -= irritationRate * 0.12f * dt;
            float trust = def.LearnsTrust ? _pig.Trust : 0f;
            // Full trust halves how fast irritation builds for pigs that learn trust.
            _irritation += irritationRate * def.PettingSensitivity * 0.22f * (1f - 0.5f * trust) * dt;
            _recentBad = Mathf.Clamp01(_recentBad + irritationRate * dt * 0.8f);
            _contentment = Mathf.Clamp01(_contentment);
            _irritation = Mathf.Max(0f, _irritation);
        }

        // Past the pig's patience irritation creeps up; long enough contentment brings bliss.
        void CheckMood(float dt)
        {
            var def = _pig.Def;
            float trust = def.LearnsTrust ? _pig.Trust : 0f;
            if (def.PettingPatience > 0f &&
                _elapsed > def.PettingPatience * (1f + 2f * trust))
                _irritation += 0.07f * dt;
            if (_contentment > 0.92f)
            {
                _blissTime += dt;
                // Bliss needs contentment above 0.92 for more than 3 continuous seconds and is
                // announced once per session; dropping below 0.92 restarts the count.
                if (_blissTime > 3f && !_blissAnnounced)
                {
                    _blissAnnounced = true;
                    PigSummoner.ShowMessage(Lang.ForPig(def, "petting.blissful"));
                }
            }
            else
            {
                _blissTime = 0f;
            }
            if (_irritation < 1f) return;
            // Reaching irritation 1 always ends the session. It ends in a nip only for pigs that
            // may nip and only after enough recent bad handling, a bar that rises from 0.25 to
            // 0.75 with trust.
            if (def.MayNip && _recentBad > 0.25f + 0.5f * trust)
            {
                PigSummoner.ShowMessage(Lang.ForPig(def, "petting.nipped"));
                End(GuineaPig.Reaction.Nip);
            }
            else
            {
                PigSummoner.ShowMessage(Lang.ForPig(def, "petting.had_enough"));
                End(GuineaPig.Reaction.GoAway);
            }
        }

        void UpdateHearts(bool touching, float dt)
        {
            if (touching && _contentment > 0.65f && Time.unscaledTime >= _nextHeart)
            {
                // The heart spawn interval shrinks from 0.9 s at contentment 0.65 to 0.35 s at 1.
                // Contentment 0.825 gives 0.625 s.
                _nextHeart = Time.unscaledTime + Mathf.Lerp(0.9f, IdealStrokeSpeed,
                    Mathf.InverseLerp(0.65f, 1f, _contentment));
                SpawnHeart();
            }
            // The loop runs in reverse so RemoveAt does not skip entries. Each heart lives 1.4 s,
            // rises 70 px/s, sways with its birth time as phase, fades out, and grows from 0.6 to
            // 1.1 scale in its first third of a second.
            for (int i = _hearts.Count - 1; i >= 0; i--)
            {
                var (rect, image, born) = _hearts[i];
                float age = Time.unscaledTime - born;
                if (age > 1.4f)
                {
                    Object.Destroy(rect.gameObject);
                    _hearts.RemoveAt(i);
                    continue;
                }
                rect.anchoredPosition += new Vector2(Mathf.Sin(age * 5f + born) * 20f * dt, 70f * dt);
                image.color = new Color(1f, 1f, 1f, 1f - age / 1.4f);
                rect.localScale = Vector3.one * Mathf.Lerp(0.6f, 1.1f, Mathf.Min(age * 3f, 1f));
            }
        }

        void SpawnHeart()
        {
            var rect = UiKit.Rect(_heartLayer, "Heart");
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.sizeDelta = new Vector2(34f, 34f);
            // Hearts share the hand's zero anchors, so the hand's anchored position places them 30
            // px above the paw with random sideways jitter.
            rect.anchoredPosition = _hand.anchoredPosition + new Vector2(Random.Range(-30f, 30f), 30f);
            var img = rect.gameObject.AddComponent<Image>();
            img.sprite = UiKit.HeartSprite;
            img.raycastTarget = false;
            _hearts.Add((rect, img, Time.unscaledTime));
        }

        void ClearHearts()
        {
            foreach (var (rect, _, _) in _hearts)
                if (rect != null) Destroy(rect.gameObject);
            _hearts.Clear();
        }

        void End(GuineaPig.Reaction? reaction)
        {
            var pig = _pig;
            // _pig is cleared before Close so that OnClose does not send a second stop or stamp
            // the end time again.
            _pig = null;
            s_lastEnded = Time.time;
            ClearHearts();
            if (isOpen) Close();
            if (pig != null)
            {
                pig.SendPetting(0f, false);
                // A reaction is applied only when CheckMood ended the session, and it comes after
                // the stop message.
                if (reaction.HasValue) pig.React(reaction.Value);
            }
        }

        public override void OnClose()
        {
            // This covers closes from other paths, such as pausing. The pig is told petting
            // stopped, but no reaction is applied.
            if (_pig != null)
            {
                var pig = _pig;
                _pig = null;
                s_lastEnded = Time.time;
                pig.SendPetting(0f, false);
            }
            ClearHearts();
        }
    }
}
