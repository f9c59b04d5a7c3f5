using System;
using GuineaPigsAndTreats.Models;
using GuineaPigsAndTreats.Pigs;
using UnityEngine;

namespace GuineaPigsAndTreats.Visuals;

/// <summary>
/// The guinea pig's look, with a small personality: idle hops, shake spells, silhouette highlight.
/// Everything is procedural transform work - the readable "alive" feel without animation sets.
/// </summary>
[DefaultExecutionOrder(31010)]
internal sealed class PigVisual : MonoBehaviour
{
    const float HopDuration   = 0.32f;
    const float HopHeight     = 0.09f;
    const float ShakeDuration = 0.6f;
    const float PopDuration   = 0.2f;
    static readonly int InteractableId = Shader.PropertyToID("_Interactable");
    Transform _pivot;
    Renderer[] _renderers = Array.Empty<Renderer>();
    MaterialPropertyBlock _block;
    PigRig _rig;                 // null when the model didn't load - then the primitive body is used
    PigAnimator _animator;
    Transform _headBone, _hipsBone;
    float _walkPhase;
    float _hopTimer = -1, _shakeTimer = -1, _popTimer = -1, _lungeTimer = -1;
    int _hopsLeft, _popcornsLeft;
    bool _shown = true;
    float _baseScale = 1f;
    Vector3 _headLocal = new(0f, 0.11f, 0.15f);

    /// <summary>True while the pig is posed riding on a character's hand.</summary>
    public bool Riding { get; private set; }

    /// <summary>Body centre in world space, raised by the hop height.</summary>
    public Vector3 Center => _pivot.position + Vector3.up * (HopHeight * _baseScale);

    /// <summary>Above the head in world space - where backpack straps begin.</summary>
    public Vector3 BackFront => _headBone != null
        ? _headBone.position + Vector3.up * 0.06f * _baseScale
        : transform.TransformPoint(new Vector3(0f, 0.17f, 0.08f) * _baseScale);

    /// <summary>Above the hips in world space - where backpack straps end.</summary>
    public Vector3 BackRear => _hipsBone != null
        ? _hipsBone.position + Vector3.up * 0.06f * _baseScale
        : transform.TransformPoint(new Vector3(0f, 0.15f, -0.15f) * _baseScale);

    public float Speed { get; set; }
    public PigState State { get; set; }

    /// <summary>0..1 contented rumble.</summary>
    public float Purr { get; set; }

    /// <summary>World point to look at with a subtle head yaw, or null to face forward.</summary>
    public Vector3? LookTarget { get; set; }

    /// <summary>Plays the beg clip while standing still.</summary>
    public bool Begging { get; set; }

    /// <summary>The rigged model is loaded (animations play); false when the placeholder body is used.</summary>
    public bool HasModel => _rig != null;

    /// <summary>
    /// Builds a pig scaled by its definition and <paramref name="size"/>.
    /// </summary>
    public void Build(PigDefinition def, float size = 1f)
    {
        _baseScale = def.Scale * size;
        _pivot = new GameObject("Pivot").transform;
        _pivot.SetParent(transform, false);
        _pivot.localScale = Vector3.one * _baseScale;

        _rig = PigRig.Create(_pivot, def);
        if (_rig != null)
        {
            _animator = new PigAnimator(_rig);
            _animator.Play("Idle", 0f, 1f, false);
            _headBone = _rig.Bone("head");
            _hipsBone = _rig.Bone("body");
            // Captured once at build time, while the rig sits in its first pose. The riding pose
            // uses this offset later.
            if (_headBone != null) _headLocal = transform.InverseTransformPoint(_headBone.position);
        }
        else
        {
            PlaceholderModel.Build(_pivot, def);
            // The placeholder head offset scaled by the pig size, so riding lines up for the
            // primitive body too.
            _headLocal = new Vector3(0f, 0.11f, 0.15f) * _baseScale;
        }

        _renderers = GetComponentsInChildren<Renderer>(true);
    }

    public void SetShown(bool shown)
    {
        // Skips repeats, so the pop-in only plays on a real hidden-to-shown change.
        if (_shown == shown) return;
        _shown = shown;
        gameObject.SetActive(shown);
        if (shown) _popTimer = 0f;       // tiny pop-in reads as "pig squeaks into the world"
    }

    /// <summary>Subtle rim on the fur (same silhouette trick as items).</summary>
    public void SetHighlighted(bool highlighted)
    {
        // One block is reused for all renderers. Reading each renderer's block first keeps its
        // other property overrides.
        _block ??= new MaterialPropertyBlock();
        foreach (var r in _renderers)
        {
            r.GetPropertyBlock(_block);
            _block.SetFloat(InteractableId, highlighted ? 1f : 0f);
            r.SetPropertyBlock(_block);
        }
    }

    /// <summary>
    /// Places the pig riding on a character's hand, head at <paramref name="headTarget"/>.
    /// </summary>
    public void SetRidingPose(Vector3 headTarget, Quaternion rotation, float scale)
    {
        Riding = true;
        transform.localScale = Vector3.one * scale;
        // Solves for the root position so the head lands on the target. _headLocal is the head in
        // root space, rotated and scaled the same as the root.
        transform.SetPositionAndRotation(headTarget - rotation * (_headLocal * scale), rotation);
    }

    public void ClearRiding()
    {
        if (!Riding) return;
        Riding = false;
        // The reset assumes the pig's rest transform is identity under its parent.
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
    }

    /// <summary>Plays the popcorn clip <paramref name="count"/> times. False when there is no model or clip.</summary>
    public bool Popcorn(int count)
    {
        if (_animator == null || !_animator.HasClip("Popcorn")) return false;
        // Max rather than add, so repeated requests don't stack bursts beyond the largest count
        // asked for.
        _popcornsLeft = Mathf.Max(_popcornsLeft, count);
        return true;
    }

    /// <summary>Happy hop(s) - <paramref name="count"/> bunnies back-to-back.</summary>
    public void Hop(int count = 1)
    {
        // Max rather than add. A hop already running continues, and its timer is not reset.
        _hopsLeft = Mathf.Max(_hopsLeft, count);
        if (_hopTimer < 0f) _hopTimer = 0f;
    }

    /// <summary>The Shake spell landed - a quick happy wiggle.</summary>
    public void Shake() => _shakeTimer = 0f;

    /// <summary>A quick forward chomp.</summary>
    public void Lunge() => _lungeTimer = 0f;

    /// <summary>Chew for <paramref name="seconds"/>.</summary>
    public void Chew(float seconds) => _animator?.Chew(seconds);

    /// <summary>
    /// One end time per gesture, indexed by the enum's byte value. Values of 7 or more would
    /// overflow this array.
    /// </summary>
    readonly float[] _gestureUntil = new float[7];

    /// <summary>Start a readable face gesture (see <see cref="PigGesture"/>) for <paramref name="seconds"/>.</summary>
    public void Gesture(PigGesture gesture, float seconds)
        => _gestureUntil[(byte)gesture] = Time.time + seconds;

    /// <summary>
    /// A gesture is active until its stored end time. Array slots start at zero, so nothing runs
    /// before Gesture is called.
    /// </summary>
    bool Doing(PigGesture gesture) => Time.time < _gestureUntil[(byte)gesture];

    void LateUpdate()
    {
        var dt = Time.deltaTime;

        // ---- real animation clips: they own the rest pose every frame ------------------------
        if (_animator != null) AnimateModel(dt);

        ApplyReactions(dt);
    }

    /// <summary>Local wall-clock animation.</summary>
    private void AnimateModel(float dt)
    {
        var a = _animator;
        var current = a.CurrentName;
        // Either tucked clip counts as lying down. Waking must play GetUp_Tucked before any other
        // clip.
        var settled = current == "LieDown_Tucked" || current == "Rest_Tucked";

        if (Riding)
        {
            // Carried: tucked, with a slow head sway.
            a.Play("Rest_Tucked", 0.15f, 1f, false);
            a.EyesClosed = 0f;
            a.Awake = true;
            // The instance id offsets the phase, so carried pigs don't sway in lockstep.
            a.HeadYaw = Mathf.Sin(Time.time * ShakeDuration + GetInstanceID() * 0.37f) * 30f;
            a.Tick(dt);
            return;
        }
        switch (State)
        {
            case PigState.Sleeping or PigState.Dozing:
                // Curled into a ball, then settle into Rest_Tucked.
                if (!settled) a.Play("LieDown_Tucked", PopDuration, 1f, false);
                else if (current == "LieDown_Tucked" && a.CurrentFinished) a.Play("Rest_Tucked", 0.4f, 1f, false);
                a.EyesClosed = State == PigState.Sleeping ? 1f : 0f;
                a.Awake = State != PigState.Sleeping;
                break;
            default:
                a.EyesClosed = 0f;
                a.Awake = true;
                if (settled)
                    a.Play("GetUp_Tucked", 0.15f, 1.6f, false);     // wake up first (slow wake-up)
                else if (current == "GetUp_Tucked" && !a.CurrentFinished)
                {
                    // wake-up in progress - leave it
                }
                else if (current == "Popcorn" && !a.CurrentFinished)
                {
                    // popcorn burst - play it out before the idle/walk takes over
                }
                else if (_popcornsLeft > 0)
                {
                    // Popcorn again and again until the count is spent.
                    _popcornsLeft--;
                    // Each popcorn is only queued after the previous one finishes, so the count
                    // plays out one burst at a time.
                    a.Play("Popcorn", 0.08f, 1f, true);
                }
                else if (Doing(PigGesture.Groom) && a.HasClip("Groom"))
                    a.Play("Groom", 0.25f, 1f, false);
                else if (Begging && Speed < 0.08f && a.HasClip("Beg"))
                    a.Play("Beg", 0.35f, 1f, false);
                else if (Speed > 0.08f)
                    a.Play("Walk_InPlace", 0.15f, Mathf.Clamp(Speed * 2.2f, 1f, 4.5f), false);
                else
                    a.Play("Idle", 0.3f, 1f, false);
                break;
        }

        if (LookTarget.HasValue)
        {
            var local = transform.InverseTransformPoint(LookTarget.Value);
            // Yaw comes from the target's direction in the pig's own frame. Zero means straight
            // ahead.
            var yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            a.HeadYaw = Mathf.Clamp(yaw, -40f, 40f);
        }
        else a.HeadYaw = 0f;

        // Gestures ride on top of whatever body pose is running: only the head and ears move.
        ApplyGestures(a);

        a.Tick(dt);
    }

    private void ApplyGestures(PigAnimator animator)
    {
        var now = Time.time;

        // Pitch the head bone: chin up, head hung, looking up. Sniffing keeps the chin down.
        float pitch = 0f, ears = 0f;
        if (Doing(PigGesture.ChinUp))
            pitch = 26f;
        else if (Doing(PigGesture.HeadDown))
            (pitch, ears) = (-16f, 0.9f);
        else if (Doing(PigGesture.LookUp))
            pitch = 15f;

        if (Doing(PigGesture.Sniff))
        {
            // Sniffing forces the chin at least slightly down, even over chin-up or look-up.
            pitch = Mathf.Min(pitch, -6f);
            animator.Sniff(PopDuration);
        }

        // The procedural groom bob runs only when the model has no Groom clip. Otherwise the clip
        // plays in AnimateModel.
        if (Doing(PigGesture.Groom) && !animator.HasClip("Groom"))
        {
            pitch = -24f + Mathf.Sin(now * Mathf.PI * 2f * 3f) * 7f;  // head-down bob while grooming
            // Added on top of the look-at yaw already set this frame, so it must run after that is
            // assigned.
            animator.HeadYaw += Mathf.Sin(now * Mathf.PI * 2f * 1.4f) * 14f;
        }

        var chatter = Doing(PigGesture.Chatter);
        animator.HeadPitch = pitch;
        // The larger ear-back wins, whether from head-down or from chatter.
        animator.EarsBack = Mathf.Max(ears, chatter ? 0.5f : 0f);
        animator.Chattering = chatter;
        animator.HipSway = Doing(PigGesture.RumbleStrut) ? 1f : 0f;
    }

    private void ApplyReactions(float dt)
    {
        var offset = Vector3.zero;
        var rotation = Quaternion.identity;
        var scale = Vector3.one * _baseScale;
        var moving = Mathf.Clamp01(Speed / 1.2f);

        if (_animator == null)
        {
            // The primitive body has no clip, so the stride is faked here. Phase grows with speed
            // so the bob quickens as the pig walks faster.
            _walkPhase += Speed * dt * 44.879894f;
            offset.y += Mathf.Abs(Mathf.Sin(_walkPhase)) * 0.012f * moving * _baseScale;
            rotation *= Quaternion.Euler(Mathf.Sin(_walkPhase) * 3f * moving, 0f, 0f);

            // Idle: a slow breathing bob + gentle bounce so it's never a statue
            var breath = Mathf.Sin(Time.time * 2.4f + GetInstanceID()) * 0.025f * (1f - moving);
            // Squash and stretch are opposite in sign, so the volume looks roughly kept while
            // breathing.
            scale.y *= 1f + breath;
            scale.x *= 1f - breath * 0.4f;
        }
        else if (Speed > 2f)
        {
            // Animated locomotion: keep only a soft bob on top of the clip
            _walkPhase += dt * 2f * Mathf.PI * 5f;
            offset.y += Mathf.Abs(Mathf.Sin(_walkPhase)) * 0.008f * _baseScale;
        }

        if (_hopTimer >= 0f)
        {
            _hopTimer += dt;
            var t = _hopTimer / HopDuration;
            // Parabola 4*h*t*(1-t) peaks at t=0.5 with exactly HopHeight scaled by the pig size,
            // and is zero at both ends, so hops chain without a jump.
            offset.y += HopHeight * 4f * _baseScale * t * (1f - t);
            rotation *= Quaternion.Euler(-12f * Mathf.Sin(t * Mathf.PI), Mathf.Sin(t * Mathf.PI) * 20f, 0f);
            if (t >= 1f)
            {
                _hopsLeft--;
                // Each finished hop restarts the timer until the count is spent. The timer only
                // goes negative when none are left.
                _hopTimer = _hopsLeft > 0 ? 0f : -1f;
            }
        }

        if (_shakeTimer >= 0f)
        {
            _shakeTimer += dt;
            var t = _shakeTimer / ShakeDuration;
            // The wiggle amplitude decays linearly to zero over the shake.
            rotation *= Quaternion.Euler(0f, Mathf.Sin(_shakeTimer * 28f) * 18f * (1f - t), 0f);
            if (t >= 1f) _shakeTimer = -1f;
        }

        if (Purr > 0.01f)
        {
            var rumble = Mathf.Sin(Time.time * 2f * Mathf.PI * 24f) * 0.0018f * Purr;
            offset.y += rumble * _baseScale;
            scale.y *= 1f - 0.05f * Purr;
            scale.x *= 1f + 0.025f * Purr;
        }

        if (_lungeTimer >= 0f)
        {
            _lungeTimer += dt;
            var t = _lungeTimer / 0.25f;
            // The lunge is clamped, so a large final frame can't push past the forward peak.
            offset.z += Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI) * 0.06f * _baseScale;
            rotation *= Quaternion.Euler(-10f * Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI), 0f, 0f);
            if (t >= 1f) _lungeTimer = -1f;
        }

        if (_popTimer >= 0f)
        {
            _popTimer += dt;
            var t = Mathf.Clamp01(_popTimer / PopDuration);
            // The ease-in rises 0..1 while the sine bump adds up to 15% overshoot mid-pop. At t=1
            // the bump is zero, so the final scale equals the base scale.
            scale *= Mathf.Sin(t * Mathf.PI * 0.5f) * (1f + 0.15f * Mathf.Sin(t * Mathf.PI));
            if (t >= 1f) _popTimer = -1f;
        }

        // The pivot is rewritten from scratch every frame, so reactions never accumulate. Scale
        // here replaces the one set in Build and must keep the base scale.
        _pivot.localPosition = offset;
        _pivot.localRotation = rotation;
        _pivot.localScale = scale;
    }
}
