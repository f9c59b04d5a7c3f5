using System;
using System.Collections.Generic;
using GuineaPigsAndTreats.Models;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.Visuals;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GuineaPigsAndTreats.UI
{
    public enum StudioPose { Idle, Lie, Sleep, Groom, Beg, Popcorn }

    /// <summary>The portraits and the preview. Two idle pigs stand off to one side, each in its own
    /// camera: grid cells ask PortraitReady when theirs is done, and the inventory preview is live
    /// (drag it to turn), so the player polishes the look they are making.</summary>
    internal sealed class PigStudio : MonoBehaviour
    {
        /// <summary>The direction the studio sun comes from, relative to the camera.</summary>
        internal static Vector3 SunFrom = new Vector3(0.55f, 0.7f, -0.45f);
        internal static Color SunColour = new Color(1.0f, 0.97f, 0.93f);
        /// <summary>
        /// Shade level as a fraction of lit. Clamped to 0.1–1 wherever it is used.
        /// </summary>
        internal static float ShadeRatio = 0.45f; // lit to shade, as the eye sees the two in the camp
        /// <summary>Whether the studio light is set from the ball-meter's readings.</summary>
        internal static bool UseMeter = true;
        internal static Color Backdrop = new Color(0.70f, 0.67f, 0.61f, 1f); // daylight grey-beige

        /// <summary>The studio sun's strength, from the two meter readings.</summary>
        internal static float SunStrength => UseMeter && s_sky > 0f
            ? (s_sunShare > 0.0001f ? Mathf.Clamp((1f / Mathf.Clamp(ShadeRatio, 0.1f, 1f) - 1f) * s_sky / s_sunShare, 0f, 12f) : 1f)
            : 1f;
        /// <summary>The tint that tones the plastic toward the level it should read at.</summary>
        internal static float Brightness => UseMeter && s_sky > 0f
            ? Mathf.Clamp((s_sunShare > 0.0001f ? Mathf.Clamp(ShadeRatio, 0.1f, 1f) : 1f) * LitTarget / s_sky, 0.03f, 3f)
            : 1f;
        /// <summary>
        /// False only while metering is on and no reading has landed yet (s_sky starts at -1).
        /// Portraits wait on it so none is taken at an unmetered level.
        /// </summary>
        internal static bool Metered => !UseMeter || s_sky > 0f;
        static readonly int s_tintId = Shader.PropertyToID("_Tint");

        /// <summary>Keeps the ball-meter running for a couple of seconds more.</summary>
        internal static void KeepMetering() => s_lastUse = Time.unscaledTime;

        static readonly HashSet<Camera> s_cameras = new HashSet<Camera>(); // the studio's own cameras
        static Light[] s_directional = Array.Empty<Light>();
        /// <summary>
        /// These start values make the first pass list the lights and keep the meter idle until
        /// something uses the studio.
        /// </summary>
        static float s_lightsFoundAt = -10f;
        // Each directional light's enabled state before a studio camera renders, put back after it.
        static readonly List<(Light l, bool on)> s_lightStates = new List<(Light, bool)>();

        // The ball-meter: a grey sphere seen by two cameras, one with the sun off and one with it at
        // full strength.
        static readonly Vector3 MeterSpot = new Vector3(4060f, 3000f, 4000f);
        static Camera s_meterDark, s_meterLit;
        const int MeterSize = 32;
        static float s_sky = -1f, s_sunShare = 0f, s_lastUse = -10f;

        static readonly Vector3 LiveSpot = new Vector3(4000f, 3000f, 4000f);
        static readonly Vector3 PortraitSpot = new Vector3(4030f, 3000f, 4000f);
        const float LitTarget = 0.235f; // the level the lit plastic is toned toward
        const int PreviewSize = 512;
        const int BadgeSize = 256;

        static readonly Dictionary<string, Texture2D> s_portraits = new Dictionary<string, Texture2D>();
        /// <summary>Pig badge backing colours: five pastels, one picked per pig by its key.</summary>
        static readonly Color[] s_badgeColours = {
            new Color(0.8392157f, 0.8f, 0.91764706f), new Color(0.76862746f, 0.85882354f, 0.9411765f), new Color(0.9647059f, 0.9098039f, 0.72156864f),
            new Color(0.9411765f, 0.80784315f, 0.8235294f), new Color(0.8156863f, 0.8862745f, 0.76862746f),
        };
        /// <summary>Each pig's pick in those five, by an FNV hash of its key. Frida is cream and Gerda
        /// is mint.</summary>
        public static Color BadgeColour(PigDefinition def)
        {
            // Frida and Gerda are matched by reference, so a copy of either falls through to the
            // hash.
            if (ReferenceEquals(def, PigDefinitions.Frida)) return new Color(246, 214, 180, 255) / 255f;
            if (ReferenceEquals(def, PigDefinitions.Gerda)) return new Color(190, 222, 214, 255) / 255f;
            uint h = 2166136261u;
            // This is FNV-1a over the key's UTF-16 chars. C# integer overflow is unchecked by
            // default, so the multiply wraps, and the result modulo 5 picks the pastel.
            foreach (char c in def.Key) h = (h ^ c) * 16777619u;
            return s_badgeColours[h % (uint)s_badgeColours.Length];
        }
        static readonly HashSet<string> s_queued = new HashSet<string>();
        static readonly Queue<PigDefinition> s_queue = new Queue<PigDefinition>();

        sealed class Subject
        {
            public GameObject Root;
            public PigRig Rig;
            public PigAnimator Animator;
            public bool CoatReady;
            public Texture2D PreviewCoat;
        }

        public static PigStudio Instance { get; private set; }
        /// <summary>Fires with the pig's key once its portrait is done and ready to draw.</summary>
        public static event Action<string> PortraitReady;

        // Live preview
        RenderTexture _liveTexture;
        Subject _live;
        readonly Queue<string> _poseSteps = new Queue<string>();
        bool _poseLying, _poseStretched, _poseSleeping;

        // Portrait taking: one at a time, two frames (the pig must be posed before its camera films)
        Camera _liveCamera, _portraitCamera;
        RenderTexture _portraitFilm;
        Subject _sitter;
        int _sitterRenderFrame = -1;
        PigDefinition _sitterDef;
        float _yaw = 30f, _turn;
        float _autoTurnFrom;

        void Awake() { Instance = this; }

        void OnEnable()
        {
            // Subscribed and unsubscribed in pairs, so a disabled studio leaves no handler on the
            // pipeline.
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
            RenderPipelineManager.endCameraRendering += AfterCamera;
        }

        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            RenderPipelineManager.endCameraRendering -= AfterCamera;
        }

        static void BeforeCamera(ScriptableRenderContext context, Camera cam)
        {
            // Only the studio's own cameras get the studio sun.
            if (!s_cameras.Contains(cam)) return;
            float level = ReferenceEquals(cam, s_meterDark) ? 0f
                : ReferenceEquals(cam, s_meterLit) ? 1f : SunStrength;
            // The lights are listed at most every two seconds, not for every camera pass.
            if (Time.unscaledTime - s_lightsFoundAt > 2f)
            {
                s_lightsFoundAt = Time.unscaledTime;
                s_directional = Array.FindAll(UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude,
                    FindObjectsSortMode.None), l => l.type == LightType.Directional);
            }
            s_sun = RenderSettings.sun != null && RenderSettings.sun.type == LightType.Directional
                ? RenderSettings.sun
                : (s_directional.Length > 0 ? s_directional[0] : null);
            // AfterCamera restores state only when this flag is set. The saved sun state is a
            // single slot, so each studio pass has to end before the next one begins.
            s_changed = true;
            // Every directional light but the sun goes dark for the pass.
            s_lightStates.Clear();
            foreach (var l in s_directional)
            {
                if (l == null) continue;
                s_lightStates.Add((l, l.enabled));
                l.enabled = ReferenceEquals(l, s_sun) && level > 0f;
            }
            if (s_sun != null)
            {
                // The sun may be missing from the list: it can be taken from RenderSettings before
                // the next two-second relisting. It still has to be put back after the pass.
                if (!s_lightStates.Exists(l => ReferenceEquals(l.Item1, s_sun))) s_lightStates.Add((s_sun, s_sun.enabled));
                s_sun.enabled = level > 0f;
                var t = s_sun.transform;
                s_sunState = (t.rotation, s_sun.intensity, s_sun.color, s_sun.shadows);
                // SunFrom is taken in the camera's space, so every studio camera sees the pig lit
                // from the same side. LookRotation points the light's travel away from that
                // direction.
                t.rotation = Quaternion.LookRotation(-cam.transform.TransformDirection(SunFrom.normalized));
                s_sun.intensity = level;
                s_sun.color = SunColour;
                s_sun.shadows = LightShadows.None;
            }
        }

        static void AfterCamera(ScriptableRenderContext context, Camera cam)
        {
            if (!s_changed) return;
            s_changed = false;
            if (s_sun != null)
            {
                s_sun.transform.rotation = s_sunState.Item1;
                s_sun.intensity = s_sunState.Item2;
                s_sun.color = s_sunState.Item3;
                s_sun.shadows = s_sunState.Item4;
            }
            // Back the way they were: the game's own lights as they stood, whichever kinds they are.
            foreach (var (l, on) in s_lightStates)
                if (l != null) l.enabled = on;
            s_lightStates.Clear();
        }

        static Light s_sun;
        static (Quaternion, float, Color, LightShadows) s_sunState;
        static bool s_changed;

        public RenderTexture LiveTexture => _liveTexture ?? (_liveTexture = NewTexture(PreviewSize, "GuineaPigs preview"));

        public void ShowLive(PigDefinition def, bool savedCoat = false)
        {
            ClearLive();
            _live = Build(def, LiveSpot, preview: !savedCoat);
            _poseSteps.Clear();
            _poseLying = _poseStretched = _poseSleeping = false;
            var cam = EnsureCamera(ref _liveCamera, "GuineaPigs preview camera");
            if (cam == null) return;
            cam.targetTexture = LiveTexture;
            cam.enabled = true;
        }

        /// <summary>Strikes the live pig a pose. A lying pig gets up first on the way to anything else.</summary>
        public void PoseLive(StudioPose pose)
        {
            var animator = _live?.Animator;
            if (animator == null) return;
            _poseSteps.Clear();
            bool lying = pose == StudioPose.Lie || pose == StudioPose.Sleep;
            bool stretched = pose == StudioPose.Sleep;
            // Switching between tucked and stretched also needs a get-up first, not just leaving a
            // lying pose.
            if (_poseLying && (!lying || stretched != _poseStretched))
            {
                _poseSteps.Enqueue(_poseStretched ? "GetUp_Stretched" : "GetUp_Tucked");
                _poseLying = false;
            }
            if (lying && !_poseLying)
            {
                _poseSteps.Enqueue(stretched ? "LieDown_Stretched" : "LieDown_Tucked");
                _poseLying = true;
                _poseStretched = stretched;
            }
            _poseSteps.Enqueue(pose switch
            {
                StudioPose.Lie => "Rest_Tucked",
                StudioPose.Sleep => "Rest_Stretched",
                StudioPose.Groom => "Groom",
                StudioPose.Beg => "Beg",
                StudioPose.Popcorn => "Popcorn",
                _ => "Idle",
            });
            // Popcorn is followed by a return to Idle.
            if (pose == StudioPose.Popcorn) _poseSteps.Enqueue("Idle");
            _poseSleeping = pose == StudioPose.Sleep;
            animator.EyesClosed = 0f;
            animator.Awake = true;
            NextPoseStep(animator);
        }

        void NextPoseStep(PigAnimator animator)
        {
            // Dequeue throws on an empty queue. PoseLive always enqueues at least one step, and
            // Update checks Count before calling.
            string step = _poseSteps.Dequeue();
            animator.Play(step, step.StartsWith("Rest", StringComparison.Ordinal) ? 0.4f : 0.2f, 1f, step == "Popcorn");
            // A sleeping pig closes its eyes only once the stretched rest actually plays, not
            // during the lie-down.
            if (step == "Rest_Stretched" && _poseSleeping) { animator.EyesClosed = 1f; animator.Awake = false; }
        }

        /// <summary>
        /// Dragging holds off the self-turn for 4 seconds.
        /// </summary>
        public void SpinLive(float degrees) { _yaw += degrees; _autoTurnFrom = Time.unscaledTime + 4f; }

        public void StopLive()
        {
            ClearLive();
            if (_liveCamera != null) _liveCamera.enabled = false;
        }

        void ClearLive()
        {
            if (_live == null) return;
            if (_live.PreviewCoat != null) Destroy(_live.PreviewCoat);
            Destroy(_live.Root);
            _live = null;
        }

        /// <summary>The pig's badge, or null while it is still being taken. Asks for it either way.</summary>
        public static Texture Portrait(PigDefinition def)
        {
            string key = PortraitKey(def);
            if (s_portraits.TryGetValue(key, out Texture2D tex) && tex != null) return tex;
            // With no studio instance nothing is marked queued, so a later call can still queue
            // the pig.
            if (Instance != null && s_queued.Add(key)) s_queue.Enqueue(def);
            return null;
        }

        // Keyed by look as well, so a changed coat gets a portrait of its own.
        static string PortraitKey(PigDefinition def) => def.Key + "|" + def.Look?.CacheKey;

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            if (_live?.Animator != null)
            {
                // Drag wins at once; otherwise the pig eventually turns a little by itself, so the
                // preview is alive even to a player who never touches it.
                if (Time.unscaledTime >= _autoTurnFrom)
                {
                    // At 18°/s the sine has a 20 s period, so the target sways between −15° and
                    // 75°. The smoothing factor 1 − e^(−1.5·dt) is independent of frame rate:
                    // about 0.025 per frame at 60 fps.
                    _turn += dt * 18f;
                    float toward = 30f + Mathf.Sin(_turn * Mathf.Deg2Rad) * 45f;
                    _yaw = Mathf.LerpAngle(_yaw, toward, 1f - Mathf.Exp(-1.5f * dt));
                }
                _live.Root.transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
                if (_poseSteps.Count > 0 && _live.Animator.CurrentFinished) NextPoseStep(_live.Animator);
                _live.Animator.Tick(dt);
            }
            if (_liveCamera != null && _liveCamera.enabled) Aim(_liveCamera, _live, close: false);
            UpdateMeter();
            UpdatePortraits();
        }

        /// <summary>The ball-meter: a grey ball seen by two cameras, read back every half second.</summary>
        void UpdateMeter()
        {
            // Idles except while a studio camera is in use or the level has just been asked about.
            bool alive = (_liveCamera != null && _liveCamera.enabled) || _sitter != null || Time.unscaledTime - s_lastUse < 2f;
            if (!alive || !UseMeter)
            {
                if (s_meterDark != null) s_meterDark.enabled = false;
                if (s_meterLit != null) s_meterLit.enabled = false;
                return;
            }
            if (s_meterDark == null || s_meterLit == null)
            {
                // A grey sphere in the pigs' own material.
                _meterBall = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _meterBall.name = "GuineaPigs studio meter ball";
                // The collider is removed at once rather than at the end of the frame.
                DestroyImmediate(_meterBall.GetComponent<Collider>());
                _meterBall.transform.SetParent(transform, false);
                _meterBall.transform.position = MeterSpot;
                _meterBall.transform.localScale = Vector3.one * 0.2f;
                // The last argument makes the texture linear, so the 128 grey is stored as a
                // linear value, not an sRGB one.
                var grey = new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "GuineaPigs meter grey" };
                var pixels = new Color32[16];
                for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(128, 128, 128, 255);
                grey.SetPixels32(pixels);
                grey.Apply();
                _meterBall.GetComponent<MeshRenderer>().sharedMaterial = PeakMaterials.Textured(grey, 0.2f, "GuineaPigs meter");
                s_meterDark = MeterCamera("GuineaPigs meter (sky)", out _meterDarkTexture);
                s_meterLit = MeterCamera("GuineaPigs meter (sun)", out _meterLitTexture);
                // The first read waits 0.15 s so the new cameras have rendered the ball at least
                // once.
                _nextReading = Time.unscaledTime + 0.15f;
            }
            s_meterDark.enabled = true;
            s_meterLit.enabled = true;
            // While either readback of a pair is still pending, no new pair is asked for. Readings
            // otherwise come every half second.
            if (_readingsPending > 0 || Time.unscaledTime < _nextReading) return;
            _nextReading = Time.unscaledTime + 0.5f;
            _readingsPending = 2;
            AsyncGPUReadback.Request(_meterDarkTexture, 0,
                r => Reading(r, sun: false));
            AsyncGPUReadback.Request(_meterLitTexture, 0,
                r => Reading(r, sun: true));
        }

        RenderTexture _meterDarkTexture, _meterLitTexture;
        GameObject _meterBall;
        float _nextReading;

        Camera MeterCamera(string name, out RenderTexture texture)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var cam = go.AddComponent<Camera>();
            var source = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
            if (source != null) cam.CopyFrom(source);
            SetUpCamera(cam);
            texture = new RenderTexture(MeterSize, MeterSize, 24, RenderTextureFormat.ARGB32) { name = name };
            texture.Create();
            cam.targetTexture = texture;
            // This is the same 18° downward, from-behind angle as the preview camera in Aim, so
            // the ball is lit as the pig is.
            var dir = Quaternion.Euler(18f, 180f, 0f) * Vector3.forward;
            cam.transform.position = MeterSpot - dir * 0.5f;
            cam.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            return cam;
        }

        int _readingsPending;
        float _darkReading, _litReading;

        /// <summary>A camera's linear luminance inside the ball's circle: the median for the sky camera,
        /// the 90th percentile for the sun camera.</summary>
        void Reading(AsyncGPUReadbackRequest request, bool sun)
        {
            float value = -1f;
            // Both cameras' reads are in flight at once: each has to be remembered beyond this one
            // callback, or whichever landed second throws the other away.
            if (!request.hasError && s_meterLit != null)
            {
                var pixels = request.GetData<Color32>();
                var centre = s_meterLit.WorldToScreenPoint(MeterSpot);
                // The circle is kept to 75% of the ball's projected radius (the ball is scaled
                // 0.2, so its radius is 0.1) to leave out the edge pixels. Both meter cameras
                // share one position and setup, so the lit camera's projection serves both
                // readbacks.
                float radius = 0.75f * Vector3.Distance(centre, s_meterLit.WorldToScreenPoint(MeterSpot + s_meterLit.transform.right * 0.1f));
                var bright = new List<float>();
                for (int y = 0; y < MeterSize; y++)
                    for (int x = 0; x < MeterSize; x++)
                    {
                        if ((x - centre.x) * (x - centre.x) + (y - centre.y) * (y - centre.y) > radius * radius) continue;
                        var c = pixels[y * MeterSize + x];
                        // Rec. 709 weights are applied to the sRGB bytes and then converted to
                        // linear.
                        bright.Add(Mathf.GammaToLinearSpace((0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f));
                    }
                if (bright.Count > 0)
                {
                    bright.Sort();
                    // With 100 pixels the index is 50 for the sky camera or 90 for the sun camera.
                    // count·9/10 is always below count, so the index stays in range.
                    value = bright[bright.Count * (sun ? 9 : 5) / 10];
                }
            }
            if (sun) _litReading = value; else _darkReading = value;
            // The level is committed only once both readings of a pair are in.
            if (--_readingsPending > 0) return; // the other camera has not read yet
            // A failed or empty read leaves -1 and the previous level stands. A near-zero sky is
            // refused because SunStrength and Brightness divide by it.
            if (_darkReading > 0.0001f && _litReading >= 0f)
            {
                s_sky = _darkReading;
                s_sunShare = Mathf.Max(0f, _litReading - _darkReading);
                if (_live != null) ApplyBrightness(_live.Root);
                if (_sitter != null) ApplyBrightness(_sitter.Root);
            }
        }

        internal static void ApplyBrightness(GameObject root)
        {
            var block = new MaterialPropertyBlock();
            float b = Brightness;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // The existing block is read first so other properties set on the renderer
                // survive. Inactive renderers are tinted as well.
                r.GetPropertyBlock(block);
                block.SetVector(s_tintId, new Vector4(b, b, b, 1f));
                r.SetPropertyBlock(block);
            }
        }

        internal static void SetUpCamera(Camera cam)
        {
            // Registering the camera here is what makes BeforeCamera give it the studio sun.
            s_cameras.Add(cam);
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Backdrop;
            cam.fieldOfView = 30f;
            cam.nearClipPlane = 0.05f;
            // The studio spots stand 30 units apart and every studio camera clips at 4. That way
            // each camera films only its own subject and never the game world.
            cam.farClipPlane = 4f;
            cam.depth = -50f; // never over a frame of the game
            cam.GetUniversalAdditionalCameraData().renderPostProcessing = false;
        }

        void UpdatePortraits()
        {
            if (_sitter == null)
            {
                if (s_queue.Count == 0) return;
                _sitterDef = s_queue.Dequeue();
                _sitter = Build(_sitterDef, PortraitSpot, preview: false);
                _sitter.Root.transform.rotation = Quaternion.Euler(0f, 35f, 0f);
                _sitterRenderFrame = -1;
                // The sitter gets a frame to start dressing before it is shot. Its coat may arrive
                // later, and CoatReady gates the shoot.
                return;
            }
            if (!_sitter.CoatReady || !Metered) return;
            var cam = EnsureCamera(ref _portraitCamera, "GuineaPigs portrait camera");
            if (cam == null) return;
            // The first pass poses, tints and aims the pig and starts the camera. The readback
            // waits for a later frame, after the camera has rendered.
            if (_sitterRenderFrame < 0)
            {
                if (_portraitFilm is null) _portraitFilm = NewTexture(BadgeSize, "GuineaPigs portrait film");
                _sitter.Animator?.Tick(0.016f); // pose settled, then shoot next frame
                ApplyBrightness(_sitter.Root); // before it takes the light
                Aim(cam, _sitter, close: true);
                cam.backgroundColor = BadgeColour(_sitterDef);
                cam.targetTexture = _portraitFilm;
                cam.enabled = true;
                _sitterRenderFrame = Time.frameCount;
                return;
            }
            // frameCount is compared so the film is read only after the frame in which the camera
            // was enabled.
            if (Time.frameCount <= _sitterRenderFrame) return; // not shot it yet
            cam.enabled = false;
            string key = PortraitKey(_sitterDef);
            // The earlier badge under the same key is destroyed before it is replaced, so repeated
            // shoots do not pile up textures.
            if (s_portraits.TryGetValue(key, out Texture2D old) && old != null) Destroy(old);
            s_portraits[key] = MakeBadge(_portraitFilm, _sitterDef.Key);
            Destroy(_sitter.Root);
            _sitter = null;
            // The key is unqueued only after the badge is stored, so later Portrait calls find it
            // instead of queueing again. PortraitReady passes def.Key, not the look-qualified key.
            s_queued.Remove(key);
            PortraitReady?.Invoke(_sitterDef.Key);
            _sitterDef = null;
        }

        Subject Build(PigDefinition def, Vector3 spot, bool preview)
        {
            var subject = new Subject { Root = new GameObject("GuineaPigs studio " + def.Key) };
            subject.Root.transform.SetParent(transform, false);
            subject.Root.transform.position = spot;
            subject.Rig = PigRig.Create(subject.Root.transform, def);
            // Without a rig the pig counts as dressed, so the portrait queue does not stall on it.
            // Its Animator stays null, and Aim returns early because Rig is null.
            if (subject.Rig == null) { subject.CoatReady = true; return subject; }
            subject.Root.transform.localScale = Vector3.one * def.Scale;
            ApplyBrightness(subject.Root);
            subject.Animator = new PigAnimator(subject.Rig);
            subject.Animator.Play("Idle", 0f, 1f, false);
            subject.Animator.Tick(0f);
            if (def.Look != null)
            {
                CoatTextures.Dress(subject.Rig, def.Look, preview, coat =>
                {
                    subject.CoatReady = true;
                    // A preview's coat is kept by the live pig and freed with it; one that arrives
                    // after the live pig was replaced is destroyed.
                    if (preview)
                    {
                        // The coat callback may run after ShowLive has built a newer pig. Only the
                        // current live pig keeps its coat.
                        if (!ReferenceEquals(_live, subject)) UnityEngine.Object.Destroy(coat);
                        else subject.PreviewCoat = coat;
                    }
                });
            }
            else subject.CoatReady = true;
            return subject;
        }

        static void Aim(Camera cam, Subject subject, bool close)
        {
            if (subject?.Rig == null) return;
            var head = subject.Rig.Bone("head");
            var root = subject.Root.transform;
            float s = root.localScale.x;
            // Close-ups frame the head; the preview frames the whole pig.
            var focus = close && head != null
                ? head.position - root.forward * 0.032f * s - Vector3.up * 0.012f * s
                : root.position + Vector3.up * 0.09f * s;
            // Distance and focus offsets scale with the pig, so any size frames alike.
            float distance = (close ? 0.5f : 0.8f) * s;
            var dir = Quaternion.Euler(close ? 14f : 18f, 180f, 0f) * Vector3.forward; // behind, a hair above
            cam.transform.position = focus - dir * distance;
            cam.transform.rotation = Quaternion.LookRotation(focus - cam.transform.position, Vector3.up);
        }

        /// <summary>Reads the film back and rounds it off, with a ring at the edge.</summary>
        static Texture2D MakeBadge(RenderTexture film, string key)
        {
            var previous = RenderTexture.active;
            RenderTexture.active = film;
            var tex = new Texture2D(film.width, film.height, TextureFormat.RGBA32, false, false) { name = "GuineaPigs badge " + key };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.ReadPixels(new Rect(0, 0, film.width, film.height), 0, 0);
            // ReadPixels reads from the active target, so the previous target is put back right
            // after.
            RenderTexture.active = previous;
            var pixels = tex.GetPixels32();
            int size = film.width;
            // For a 256 badge, the middle is 127.5, edge = 124 and ringStart = 117.5. The ring
            // blends in over one pixel from 117.5 to 118.5, and alpha falls from 255 to 0 between
            // 123.5 and 124.5.
            float middle = (size - 1) * 0.5f;
            float edge = size * 0.5f * UiKit.BadgeOuter;
            float ringStart = size * 0.5f * UiKit.BadgeInner;
            var ring32 = (Color32)UiKit.BadgeRing;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float distance = Mathf.Sqrt((x - middle) * (x - middle) + (y - middle) * (y - middle));
                    int index = y * size + x;
                    var c = Color32.Lerp(pixels[index], ring32, Mathf.Clamp01(distance - ringStart + 0.5f));
                    c.a = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(edge + 0.5f - distance));
                    pixels[index] = c;
                }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            return tex;
        }

        Camera EnsureCamera(ref Camera cam, string name)
        {
            if (cam != null) return cam;
            var source = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            cam = go.AddComponent<Camera>();
            // Settings are copied from the game's camera, then overridden by SetUpCamera. The
            // camera stays disabled until it has a target.
            if (source != null) cam.CopyFrom(source);
            SetUpCamera(cam);
            cam.enabled = false;
            return cam;
        }

        static RenderTexture NewTexture(int size, string name)
        {
            // 4× MSAA with a 24-bit depth buffer.
            var t = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32) { name = name, antiAliasing = 4 };
            t.Create();
            return t;
        }
    }
}
