// Stand-in for Unity's UnityEngine.ParticleSystem, ParticleSystemRenderer, AnimationCurve and Gradient (the engine cannot be had here): particles are counted and age with game time, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    public sealed class AnimationCurve
    {
        Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])_keys.Clone();
            set
            {
                _keys = value != null ? (Keyframe[])value.Clone() : Array.Empty<Keyframe>();
                Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        // Cubic Hermite between neighbouring keys; clamped outside them.
        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            var last = _keys[_keys.Length - 1];
            if (time >= last.time) return last.value;
            int i = 0;
            while (time > _keys[i + 1].time) i++;
            Keyframe a = _keys[i], b = _keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public sealed class Gradient
    {
        GradientColorKey[] _colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] _alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colors = (GradientColorKey[])(colorKeys ?? Array.Empty<GradientColorKey>()).Clone();
            _alphas = (GradientAlphaKey[])(alphaKeys ?? Array.Empty<GradientAlphaKey>()).Clone();
            Array.Sort(_colors, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(_alphas, (a, b) => a.time.CompareTo(b.time));
        }

        // Linear blend between keys.
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (_colors.Length > 0)
            {
                int i = 0;
                while (i < _colors.Length - 1 && time > _colors[i + 1].time) i++;
                if (time <= _colors[0].time || i == _colors.Length - 1) c = _colors[Math.Min(i, _colors.Length - 1)].color;
                else
                {
                    var a = _colors[i];
                    var b = _colors[i + 1];
                    c = Color.Lerp(a.color, b.color, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f);
                }
            }
            float alpha = 1f;
            if (_alphas.Length > 0)
            {
                int i = 0;
                while (i < _alphas.Length - 1 && time > _alphas[i + 1].time) i++;
                if (time <= _alphas[0].time || i == _alphas.Length - 1) alpha = _alphas[Math.Min(i, _alphas.Length - 1)].alpha;
                else
                {
                    var a = _alphas[i];
                    var b = _alphas[i + 1];
                    alpha = Mathf.Lerp(a.alpha, b.alpha, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f);
                }
            }
            c.a = alpha;
            return c;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        ParticleSystemRenderMode _renderMode = ParticleSystemRenderMode.Billboard;

        public ParticleSystemRenderMode renderMode
        {
            get => _renderMode;
            set => _renderMode = value;
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Position, velocity, size and rotation are stored as emitted and never advanced or
        /// changed, whereas Unity simulates particles every frame; only their age, through
        /// Time.time, matters here.
        /// </summary>
        struct Particle
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public float Size;
            public Color32 Color;
            public float Rotation;
            public float Born;
            public float Lifetime;
        }

        readonly List<Particle> _particles = new List<Particle>();
        bool _playing = true; // playOnAwake is on by default
        bool _paused;

        // Main module.
        bool _loop = true;
        float _duration = 5f;
        bool _playOnAwake = true;
        ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        int _maxParticles = 1000;
        MinMaxCurve _gravityModifier = 0f;
        MinMaxCurve _startLifetime = 5f;
        MinMaxCurve _startSize = 1f;
        MinMaxGradient _startColor = Color.white;

        /// <summary>
        /// The settings of these modules, and of the main module's gravity and simulation space,
        /// are only stored here: emission and shape spawn nothing, and size, colour and speed
        /// limits are never applied to particles, unlike Unity.
        /// </summary>
        bool _emissionEnabled = true, _shapeEnabled = true, _sizeEnabled, _colorEnabled, _limitEnabled;
        MinMaxCurve _sizeOverLifetime = 1f;
        MinMaxGradient _colorOverLifetime = Color.white;
        float _dampen;
        MinMaxCurve _limit = 1f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        public bool isPlaying => _playing && !_paused;

        // Particles whose lifetime has not run out by the current game time.
        public int particleCount
        {
            get
            {
                float now = Time.time;
                _particles.RemoveAll(p => now - p.Born >= p.Lifetime);
                return _particles.Count;
            }
        }

        public void Play() => Play(true);

        /// <summary>
        /// Only the flags change in this stub: withChildren is ignored and nothing is emitted over
        /// time, so particles appear only through Emit, whereas Unity also plays child systems and
        /// lets the emission module spawn particles.
        /// </summary>
        public void Play(bool withChildren)
        {
            _playing = true;
            _paused = false;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _playing = false;
            _paused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _particles.Clear();
        }

        public void Emit(EmitParams emitParams, int count)
        {
            float now = Time.time;
            for (int i = 0; i < count; i++)
            {
                if (particleCount >= _maxParticles) return;
                _particles.Add(new Particle
                {
                    Position = emitParams.position,
                    Velocity = emitParams.velocity,
                    Size = emitParams.SizeSet ? emitParams.startSize : _startSize.Evaluate(0f),
                    Color = emitParams.ColorSet ? emitParams.startColor : (Color32)_startColor.Evaluate(0f),
                    Rotation = emitParams.rotation,
                    Born = now,
                    Lifetime = emitParams.LifetimeSet ? emitParams.startLifetime : _startLifetime.Evaluate(0f),
                });
            }
        }

        public struct EmitParams
        {
            Vector3 _position, _velocity;
            float _startSize, _startLifetime, _rotation;
            Color32 _startColor;
            internal bool SizeSet, LifetimeSet, ColorSet;

            public Vector3 position { get => _position; set => _position = value; }
            public Vector3 velocity { get => _velocity; set => _velocity = value; }
            public float rotation { get => _rotation; set => _rotation = value; }
            public float startSize { get => _startSize; set { _startSize = value; SizeSet = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; LifetimeSet = true; } }
            public Color32 startColor { get => _startColor; set { _startColor = value; ColorSet = true; } }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                curveMultiplier = 1f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constant = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public float Evaluate(float time) =>
                mode == ParticleSystemCurveMode.Curve && curve != null ? curveMultiplier * curve.Evaluate(time) : constant;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                color = Color.white;
                this.gradient = gradient;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }

            public Color Evaluate(float time) =>
                mode == ParticleSystemGradientMode.Gradient && gradient != null ? gradient.Evaluate(time) : color;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // The modules are views onto the system, as in Unity: setting a copy's property changes the system.
        public struct MainModule
        {
            readonly ParticleSystem _ps;

            internal MainModule(ParticleSystem ps) => _ps = ps;

            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public float duration
            {
                get => _ps._duration;
                set
                {
                    // Unity refuses this on a playing system with an error, and keeps the old value.
                    if (_ps.isPlaying)
                    {
                        Debug.LogError("Setting the duration while system is still playing is not supported.");
                        return;
                    }
                    _ps._duration = value;
                }
            }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = Math.Max(0, value); }
            public MinMaxCurve gravityModifier { get => _ps._gravityModifier; set => _ps._gravityModifier = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;

            internal EmissionModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _ps;

            internal ShapeModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._shapeEnabled; set => _ps._shapeEnabled = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem _ps;

            internal SizeOverLifetimeModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._sizeEnabled; set => _ps._sizeEnabled = value; }
            public MinMaxCurve size { get => _ps._sizeOverLifetime; set => _ps._sizeOverLifetime = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _ps;

            internal ColorOverLifetimeModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._colorEnabled; set => _ps._colorEnabled = value; }
            public MinMaxGradient color { get => _ps._colorOverLifetime; set => _ps._colorOverLifetime = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem _ps;

            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._limitEnabled; set => _ps._limitEnabled = value; }
            public float dampen { get => _ps._dampen; set => _ps._dampen = value; }
            public MinMaxCurve limit { get => _ps._limit; set => _ps._limit = value; }
        }
    }
}
