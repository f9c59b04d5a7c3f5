/*
 * Turns a pig's state into what is drawn each frame. Build adds a scaled pivot child and fills it
 * with either a rigged model driven by PigAnimator or placeholder boxes. Other code sets
 * properties such as State, Speed, LookTarget, Purr and ReachUp, and triggers reactions with Hop,
 * Shake, Lunge, Popcorn and Gesture. LateUpdate then chooses and ticks clips, layers procedural
 * offsets onto the pivot, and finally places the held flake. Build must run before the first
 * LateUpdate, because the pivot is written every frame. The riding pose moves this object's own
 * transform, while reactions only ever move the pivot.
 */
using GuineaPigsAndTreats.Models;
using GuineaPigsAndTreats.Pigs;
using UnityEngine;

namespace GuineaPigsAndTreats.Visuals;

/// <summary>Everything you see of a pig: pivot, rig, animator, gestures, reactions.</summary>
[DefaultExecutionOrder(31010)]
internal sealed class PigVisual : MonoBehaviour
{
    private const float HopDuration = 0.32f;
    private const float HopHeight = 0.09f;
    private const float ShakeDuration = 0.6f;
    private const float PopDuration = 0.2f;
    private static readonly int InteractableId = Shader.PropertyToID("_Interactable");

    private Transform _pivot = null!;
    private Renderer[] _renderers = [];

    // Reactions.
    private float _hopTimer = -1f;
    /// <summary>
    /// Like _hopTimer, each reaction timer is -1 while idle and otherwise counts the seconds since
    /// that reaction started.
    /// </summary>
    private float _shakeTimer = -1f;
    private float _popTimer = -1f;
    private float _lungeTimer = -1f;
    private MaterialPropertyBlock? _block;
    private PigRig? _rig;
    private PigAnimator? _animator;
    private Transform? _headBone;
    private Transform? _hipsBone;
    private float _walkPhase;
    private bool _shown = true;
    private float _baseScale = 1f;
    /// <summary>
    /// Defaults to the placeholder's head point at scale 1. Build replaces it with a value measured
    /// from the model, or scales it for the placeholder.
    /// </summary>
    private Vector3 _headLocal = new(0f, 0.11f, 0.15f);
    private int _hopsLeft;
    private Transform? _noseBone;
    private Transform? _flake;
    private float _flakeSize;
    private int _popcornsLeft;
    /// <summary>
    /// For each gesture, holds the Time.time at which it ends. It is indexed by the enum's integer
    /// value, so the values must run from zero with no gaps.
    /// </summary>
    private readonly float[] _gestureUntil = new float[System.Enum.GetValues(typeof(PigGesture)).Length];

    /// <summary>A world-space point the head turns towards, if any.</summary>
    public Vector3? LookTarget { get; set; }

    public float Speed { get; set; }
    public PigState State { get; set; }

    /// <summary>0 content, 1 purring.</summary>
    public float Purr { get; set; }
    public bool Begging { get; set; }
    public bool Stretched { get; set; }
    public float ReachUp { get; set; }
    public float CurrentReachUp { get; private set; }

    /// <summary>When set, replaces the head pitch the gestures would give.</summary>
    public float? HeadPitchOverride { get; set; }

    /// <summary>
    /// Without a nose bone, a fixed point in this transform's space, scaled by _baseScale.
    /// </summary>
    public Vector3 Nose =>
        _noseBone != null ? _noseBone.position : transform.TransformPoint(new Vector3(0f, 0.1f, 0.23f) * _baseScale);

    /// <summary>True when the rigged model was created rather than the placeholder.</summary>
    public bool HasModel => _rig != null;

    /// <summary>True while posed by <see cref="SetRidingPose" />.</summary>
    public bool Riding { get; private set; }

    public Vector3 Center => _pivot.position + Vector3.up * (0.09f * _baseScale);

    /// <summary>A point on the back just above the head bone (or the front of the back without a model).</summary>
    public Vector3 BackFront =>
        _headBone != null ? _headBone.position + Vector3.up * (0.06f * _baseScale) : transform.TransformPoint(new Vector3(0f, 0.17f, 0.08f) * _baseScale);

    public Vector3 BackRear =>
        _hipsBone != null ? _hipsBone.position + Vector3.up * (0.06f * _baseScale) : transform.TransformPoint(new Vector3(0f, 0.15f, -0.15f) * _baseScale);

    /// <summary>
    /// Base scale is the definition's scale times size. For example, Scale 1.3 and size 0.5 give
    /// 0.65, and every offset below is multiplied by it. Each call adds another pivot, so this is
    /// meant to be called once.
    /// </summary>
    public void Build(PigDefinition def, float size = 1f)
    {
        _baseScale = def.Scale * size;
        _pivot = new GameObject("Pivot").transform;
        _pivot.SetParent(transform, false);
        _pivot.localScale = Vector3.one * _baseScale;

        // The rigged model, dressed in this pig's coat when it has one.
        _rig = PigRig.Create(_pivot, def);
        if (_rig != null)
        {
            if (def.Look != null)
            {
                CoatTextures.Dress(_rig, def.Look);
            }
            _animator = new PigAnimator(_rig);
            _animator.Play("Idle", 0f);
            _headBone = _rig.Bone("head");
            _noseBone = _rig.Bone("nose");
            _hipsBone = _rig.Bone("body");
            // Measured in this transform's space so the riding pose can pin the head.
            if (_headBone != null)
            {
                // Taken with the transform as it is at build time, including its current scale.
                _headLocal = transform.InverseTransformPoint(_headBone.position);
            }
        }
        else
        {
            // No model, or it failed to load: keep the old boxes so the pig is still there.
            PlaceholderModel.Build(_pivot, def);
            _headLocal = new Vector3(0f, 0.11f, 0.15f) * _baseScale;
        }
        // Collected after the model is built and including inactive children. The flake, added
        // later, is not in this list and so is never highlighted.
        _renderers = GetComponentsInChildren<Renderer>(true);
    }

    public void SetShown(bool shown)
    {
        if (_shown == shown)
        {
            return;
        }
        _shown = shown;
        // Deactivating also stops LateUpdate. When shown again, the pop timer restarts so the pig
        // grows in from zero scale.
        gameObject.SetActive(shown);
        if (shown)
        {
            _popTimer = 0f; // pops in
        }
    }

    public void SetHighlighted(bool highlighted)
    {
        // One property block is reused for every renderer. Reading each renderer's block first
        // keeps any other overrides it already has.
        _block ??= new MaterialPropertyBlock();
        foreach (var r in _renderers)
        {
            r.GetPropertyBlock(_block);
            _block.SetFloat(InteractableId, highlighted ? 1f : 0f);
            r.SetPropertyBlock(_block);
        }
    }

    /// <summary>Places the pig at <paramref name="scale"/> so its head lands on <paramref name="headTarget"/>.</summary>
    public void SetRidingPose(Vector3 headTarget, Quaternion rotation, float scale)
    {
        Riding = true;
        transform.localScale = Vector3.one * scale;
        // Back-solves the root from the head point. For example, _headLocal (0, 0.11, 0.15), scale
        // 2, identity rotation and target (0, 1, 0) give a root at (0, 0.78, -0.3).
        transform.SetPositionAndRotation(headTarget - rotation * (_headLocal * scale), rotation);
    }

    public void ClearRiding()
    {
        if (!Riding)
        {
            return;
        }
        Riding = false;
        // Returns to the parent's origin, with identity rotation and unit scale, which is where
        // the pig sits when not riding.
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
    }

    /// <summary>Queues popcorn jumps. Only a model with a Popcorn clip can do it; false means
    /// nothing was queued.</summary>
    public bool Popcorn(int count)
    {
        if (_animator == null || !_animator.HasClip("Popcorn"))
        {
            return false;
        }
        // Max, not add, so a smaller request never shortens a longer queue. With 3 left,
        // Popcorn(2) still leaves 3.
        _popcornsLeft = Mathf.Max(_popcornsLeft, count);
        return true;
    }

    public void Hop(int count = 1)
    {
        _hopsLeft = Mathf.Max(_hopsLeft, count);
        // Only starts the timer when idle, so a hop already in the air is not restarted. The queue
        // just grows.
        if (_hopTimer < 0f)
        {
            _hopTimer = 0f;
        }
    }

    public void Shake() => _shakeTimer = 0f;

    public void Lunge() => _lungeTimer = 0f;

    public void Chew(float seconds) => _animator?.Chew(seconds);

    /// <summary>
    /// Overwrites any earlier end time, so a new call can shorten a gesture too. Passing zero
    /// seconds ends it.
    /// </summary>
    public void Gesture(PigGesture gesture, float seconds) => _gestureUntil[(int)gesture] = Time.time + seconds;

    private bool Doing(PigGesture gesture) => Time.time < _gestureUntil[(int)gesture];

    /// <summary>Food held at the mouth: a small flake placed each frame from the nose and shrunk
    /// through <see cref="SetFlakeLeft" />.</summary>
    public void HoldFlake(Mesh mesh, Material? material)
    {
        DropFlake();
        var go = new GameObject("Flake") { layer = gameObject.layer };
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        // Fallback is a linear-space solid green from the shared cache.
        renderer.sharedMaterial = material != null ? material : PeakMaterials.Solid(new Color(0.68f, 0.82f, 0.4f), 0.2f, true);
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _flake = go.transform;
        // Base world size of the flake. For example, _baseScale 1.3 gives 0.013.
        _flakeSize = 0.013f * _baseScale / 1.3f;
        SetFlakeLeft(1f);
        PlaceFlake();
    }

    /// <summary>Scales the flake by what's left of it, and drops it once almost nothing is.</summary>
    public void SetFlakeLeft(float share)
    {
        if (_flake == null)
        {
            return;
        }
        if (share <= 0.02f)
        {
            DropFlake();
        }
        else
        {
            // Square root of what is left, so a quarter left shows half the size. Dividing by the
            // lossy scale keeps the world size the same when riding rescales the pig. At 2% or
            // less the flake is dropped instead.
            _flake.localScale = Vector3.one * (_flakeSize * Mathf.Sqrt(share) / Mathf.Max(transform.lossyScale.x, 0.0001f));
        }
    }

    public void DropFlake()
    {
        if (_flake != null)
        {
            Destroy(_flake.gameObject);
        }
        _flake = null;
    }

    private void LateUpdate()
    {
        var dt = Time.deltaTime;
        if (_animator != null)
        {
            AnimateModel(dt);
        }
        ApplyReactions(dt);
        // Placed last, so it reads Nose after the animator and the pivot have both been updated
        // this frame.
        PlaceFlake();
    }

    // -------------------------------------------------------------- per-frame behaviour

    /// <summary>Keeps the flake just in front of and below the nose.</summary>
    private void PlaceFlake()
    {
        if (_flake == null)
        {
            return;
        }
        _flake.position = Nose + transform.forward * (0.006f * _baseScale) - transform.up * (0.012f * _baseScale);
        _flake.rotation = transform.rotation * Quaternion.Euler(80f, 0f, 0f);
    }

    private void AnimateModel(float dt)
    {
        // Whether the pig is currently lying, tucked or stretched.
        var couchTucked = _animator!.CurrentName is "LieDown_Tucked" or "Rest_Tucked";
        var couchStretched = _animator.CurrentName is "LieDown_Stretched" or "Rest_Stretched";
        var couched = couchTucked || couchStretched;
        // The stretched variant only counts when all its clips are there.
        var stretchPair = Stretched && _animator.HasClip("LieDown_Stretched") && _animator.HasClip("Rest_Stretched") && _animator.HasClip("GetUp_Stretched");
        // A rider rests tucked, eyes open, looking slowly from side to side.
        if (Riding)
        {
            _animator.Play("Rest_Tucked", 0.15f);
            _animator.EyesClosed = 0f;
            _animator.Awake = true;
            // Sweeps ±30° at 0.6 rad/s. The instance ID offsets the phase so several riders don't
            // turn in step. The early return skips the look target and gestures.
            _animator.HeadYaw = Mathf.Sin(Time.time * 0.6f + GetInstanceID() * 0.37f) * 30f;
            _animator.Tick(dt);
            return;
        }
        if (State is PigState.Lying or PigState.Sleeping)
        {
            var settle = stretchPair ? "LieDown_Stretched" : "LieDown_Tucked";
            var rest = stretchPair ? "Rest_Stretched" : "Rest_Tucked";
            var stillGettingUp = false;
            // Lying in the wrong variant, such as tucked when stretched is wanted, first plays
            // that variant's GetUp. The next frames then walk GetUp, settle and rest in order.
            if (stretchPair ? couchTucked : couchStretched)
            {
                _animator.Play(couchStretched ? "GetUp_Stretched" : "GetUp_Tucked", 0.15f, 1.6f);
            }
            else if (_animator.CurrentName is "GetUp_Tucked" or "GetUp_Stretched" && !_animator.CurrentFinished)
            {
                // still getting up — let it finish, eyes and all
                stillGettingUp = true;
            }
            else if (_animator.CurrentName != settle && _animator.CurrentName != rest)
            {
                _animator.Play(settle, 0.2f);
            }
            else if (_animator.CurrentName == settle && _animator.CurrentFinished)
            {
                _animator.Play(rest, 0.4f);
            }
            // Mid get-up, the eye and awake values keep whatever they had, so a sleeping pig's
            // eyes don't open before the clip ends.
            if (!stillGettingUp)
            {
                _animator.EyesClosed = State == PigState.Sleeping ? 1f : 0f;
                _animator.Awake = State != PigState.Sleeping;
            }
        }
        else
        {
            _animator.EyesClosed = 0f;
            _animator.Awake = true;
            // First match wins: leave a couch pose, finish a get-up, finish a jump, start a queued
            // jump, groom, beg, walk, idle.
            if (couched)
            {
                // The pig stands up out of the pose first.
                _animator.Play(couchStretched ? "GetUp_Stretched" : "GetUp_Tucked", 0.15f, 1.6f);
            }
            else if ((_animator.CurrentName is "GetUp_Tucked" or "GetUp_Stretched") && !_animator.CurrentFinished)
            {
                // still getting up — let it finish
            }
            else if (_animator.CurrentName is "Popcorn" && !_animator.CurrentFinished)
            {
                // still in the air — don't cut a popcorn off
            }
            else if (_popcornsLeft > 0)
            {
                // One jump is counted off as it starts, and the next waits for it to finish.
                // Popcorn(3) gives three jumps in a row.
                _popcornsLeft--;
                _animator.Play("Popcorn", 0.08f, 1f, true);
            }
            else if (Doing(PigGesture.Groom) && _animator.HasClip("Groom"))
            {
                _animator.Play("Groom", 0.25f);
            }
            else if ((Begging || Doing(PigGesture.Beg)) && Speed < 0.08f && _animator.HasClip("Beg"))
            {
                _animator.Play("Beg", 0.35f);
            }
            else if (Speed > 0.08f)
            {
                // Leg cadence tracks ground speed.
                _animator.Play("Walk_InPlace", 0.15f, Mathf.Clamp(Speed * 2.2f, 1f, 4.5f));
            }
            else
            {
                _animator.Play("Idle", 0.3f);
            }
        }

        // Turn the head towards the look target, if any, within ±40°.
        if (LookTarget.HasValue)
        {
            var localTarget = transform.InverseTransformPoint(LookTarget.Value);
            // Yaw is measured from local forward. A target straight to the right gives 90°,
            // clamped to 40. One behind and to the left gives close to -180°, clamped to -40.
            var wantYaw = Mathf.Atan2(localTarget.x, localTarget.z) * Mathf.Rad2Deg;
            _animator.HeadYaw = Mathf.Clamp(wantYaw, -40f, 40f);
        }
        else
        {
            _animator.HeadYaw = 0f;
        }

        // Runs after the look yaw is set, so the groom fallback adds its wobble on top of it.
        ApplyGestures(_animator);
        _animator.Tick(dt);
    }

    private void ApplyGestures(PigAnimator animator)
    {
        var t = Time.time;
        var pitch = 0f;
        var earsBack = 0f;
        // ChinUp beats HeadDown, which beats LookUp. Sniff then caps the pitch at -6°, so ChinUp
        // plus Sniff gives -6.
        if (Doing(PigGesture.ChinUp))
        {
            pitch = 26f;
        }
        else if (Doing(PigGesture.HeadDown))
        {
            pitch = -16f;
            earsBack = 0.9f;
        }
        else if (Doing(PigGesture.LookUp))
        {
            pitch = 15f;
        }

        if (Doing(PigGesture.Sniff))
        {
            // Nose down, with a sniff.
            pitch = Mathf.Min(pitch, -6f);
            animator.Sniff(0.2f);
        }
        if (Doing(PigGesture.Groom) && !animator.HasClip("Groom"))
        {
            // Without a Groom clip, a nibbling head motion instead.
            pitch = -24f + Mathf.Sin(t * Mathf.PI * 2f * 3f) * 7f;
            animator.HeadYaw += Mathf.Sin(t * Mathf.PI * 2f * 1.4f) * 14f;
        }
        // The override wins over every gesture.
        animator.HeadPitch = HeadPitchOverride ?? pitch;
        // HeadDown's 0.9 beats Chatter's 0.5 when both are active.
        animator.EarsBack = Mathf.Max(earsBack, Doing(PigGesture.Chatter) ? 0.5f : 0f);
        animator.Chattering = Doing(PigGesture.Chatter);
        animator.HipSway = Doing(PigGesture.RumbleStrut) ? 1f : 0f;
    }

    /// <summary>Procedural motion on top of any clip: bob, hop, shake, purr, lunge, pop-in and
    /// reach-up, applied to the pivot.</summary>
    private void ApplyReactions(float dt)
    {
        // Rebuilt from rest each frame and written to the pivot at the end, so effects never build
        // up across frames. Offsets are in this transform's space and scaled by _baseScale, except
        // ReachUp.
        var pos = Vector3.zero;
        var rot = Quaternion.identity;
        var scale = Vector3.one * _baseScale;

        // Walking bob, sway and idle wiggle for the placeholder; a model only bobs when fast.
        var walking = Mathf.Clamp01(Speed / 1.2f);
        if (_animator == null)
        {
            _walkPhase += Speed * dt * 44.879894f;
            pos.y += Mathf.Abs(Mathf.Sin(_walkPhase)) * 0.012f * walking * _baseScale;
            rot *= Quaternion.Euler(Mathf.Sin(_walkPhase) * 3f * walking, 0f, 0f);
            var wiggle = Mathf.Sin(Time.time * 2.4f + GetInstanceID()) * 0.025f * (1f - walking);
            scale.y *= 1f + wiggle;
            scale.x *= 1f - wiggle * 0.4f;
        }
        else if (Speed > 2f)
        {
            // The model's fast-run bob ignores speed. |sin| at 5 Hz gives ten bumps a second, up
            // to 0.008 × _baseScale high.
            _walkPhase += dt * Mathf.PI * 2f * 5f;
            pos.y += Mathf.Abs(Mathf.Sin(_walkPhase)) * 0.008f * _baseScale;
        }

        // Hop: a parabola, repeated for each queued hop.
        if (_hopTimer >= 0f)
        {
            _hopTimer += dt;
            var u = _hopTimer / HopDuration;
            // 4u(1−u) peaks at u = 0.5. With _baseScale 1 the pivot rises 0.09 at 0.16 s.
            pos.y += HopHeight * 4f * _baseScale * u * (1f - u);
            rot *= Quaternion.Euler(-12f * Mathf.Sin(u * Mathf.PI), Mathf.Sin(u * Mathf.PI) * 20f, 0f);
            if (u >= 1f)
            {
                _hopsLeft--;
                // The next queued hop starts straight away, with no pause on the ground.
                _hopTimer = _hopsLeft > 0 ? 0f : -1f;
            }
        }

        // Shake: side-to-side, decaying.
        if (_shakeTimer >= 0f)
        {
            _shakeTimer += dt;
            var d = _shakeTimer / ShakeDuration;
            // A yaw of ±18° at 28 rad/s, shrinking linearly to nothing at 0.6 s.
            rot *= Quaternion.Euler(0f, Mathf.Sin(_shakeTimer * 28f) * 18f * (1f - d), 0f);
            if (d >= 1f)
            {
                _shakeTimer = -1f;
            }
        }

        // Purr: a 24 Hz tremor and a slight squash, scaled by Purr.
        if (Purr > 0.01f)
        {
            // At Purr 1, the pivot trembles by 0.0018 × _baseScale at 24 Hz and is squashed 5% in
            // height and widened 2.5%. Below 0.01 nothing is applied.
            var tremor = Mathf.Sin(Time.time * Mathf.PI * 2f * 24f) * 0.0018f * Purr * _baseScale;
            pos.y += tremor;
            scale.y *= 1f - 0.05f * Purr;
            scale.x *= 1f + 0.025f * Purr;
        }

        // Lunge bob at the food.
        if (_lungeTimer >= 0f)
        {
            _lungeTimer += dt;
            // Lasts 0.25 s. At u = 0.5 the pivot is 0.06 × _baseScale forward and pitched down
            // 10°.
            var u = _lungeTimer / 0.25f;
            pos.z += Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI) * 0.06f * _baseScale;
            rot *= Quaternion.Euler(-10f * Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI), 0f, 0f);
            if (u >= 1f)
            {
                _lungeTimer = -1f;
            }
        }

        // Pop into sight.
        if (_popTimer >= 0f)
        {
            _popTimer += dt;
            var u = Mathf.Clamp01(_popTimer / PopDuration);
            // Multiplies the whole scale, including any purr squash. At u = 0.5 the factor is
            // about 0.71 × 1.075 ≈ 0.76, and at u = 1 it is exactly 1.
            scale *= Mathf.Sin(u * Mathf.PI * 0.5f) * (1f + 0.15f * Mathf.Sin(u * Mathf.PI));
            if (u >= 1f)
            {
                _popTimer = -1f;
            }
        }

        // Ease the body's height towards ReachUp.
        CurrentReachUp = Mathf.MoveTowards(CurrentReachUp, ReachUp, dt * 0.25f);
        pos.y += CurrentReachUp;

        _pivot.localPosition = pos;
        _pivot.localRotation = rot;
        _pivot.localScale = scale;
    }
}
