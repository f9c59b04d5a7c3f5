using UnityEngine;

namespace GuineaPigsAndTreats.Models;

/// <summary>
/// Plays the clips baked by the build script.
///
/// Switching clips cross-fades from the outgoing pose to the incoming one with an eased
/// weight, and a few procedural touches are layered on top of the sampled pose.
/// <para>Each pig carries its own animator driving its own <see cref="Models.PigRig"/>.</para>
/// </summary>
internal sealed class PigAnimator
{
    private readonly PigRig _rig;
    private readonly int _boneCount;

    private PigModelData.Clip _current;
    private PigModelData.Clip _previous;
    private float _time;
    private float _previousTime;

    /// <summary>Scratch pose, one slot per bone, reused every frame.</summary>
    private readonly Vector3[] _pos;
    private readonly Quaternion[] _rot;
    private readonly Vector3[] _scale;

    // Resolved once, so the per-frame work is index poking rather than string lookups.
    private readonly int _eyeL, _eyeR, _earL, _earR, _earTipL, _earTipR, _nose, _jaw, _head, _body, _chest;

    // ----- procedural state --------------------------------------------------

    private float _nextBlink;
    private float _nextTwitch;
    private int _twitchSide;
    private float _sniffUntil;
    private float _nextSniff;
    private float _chewUntil;
    private float _eyesClosed;   // eased 0..1

    private float _headYaw;      // degrees, eased
    private float _headPitch;    // degrees, eased
    private float _hipSway;      // eased 0..1
    private float _swayPhase;

    /// <summary>Whether the model is awake. Sleeping pigs don't twitch their ears
    /// or start sniffing on their own.</summary>
    public bool Awake { get; set; } = true;

    public string CurrentName => _current?.Name ?? "";
    /// <summary>
    /// A looping clip never counts as finished, and neither does having no clip at all.
    /// </summary>
    public bool CurrentFinished => _current != null && !_current.Loop && _time >= _current.Duration;

    /// <summary>
    /// Eyes shut, which is what sleeping is. Eases towards the target rather than
    /// snapping, so falling asleep doesn't read as the model glitching.
    /// </summary>
    public float EyesClosed { get; set; }

    /// <summary>The head turning towards something, in degrees, plus how far up it tips.</summary>
    public float HeadYaw { get; set; }
    public float HeadPitch { get; set; }

    /// <summary>How much of a sea-legs sway to put on the hips.</summary>
    public float HipSway { get; set; }

    /// <summary>Teeth chattering, which is cold rather than stress.</summary>
    public bool Chattering { get; set; }

    /// <summary>Ears laid back flat against the head.</summary>
    public float EarsBack { get; set; }

    private float _fade = 1f;
    private float _fadeDuration = 0.25f;
    private float _speed = 1f;

    /// <summary>
    /// Negative means idle. A blink or twitch sets it to 0 and lets it count up.
    /// </summary>
    private float _blinkTimer = -1f;   // >= 0 while a blink is underway
    private float _twitchTimer = -1f;  // >= 0 while an ear twitch is underway

    public PigAnimator(PigRig rig)
    {
        _rig = rig;
        _boneCount = rig.Bones.Length;
        _pos = new Vector3[_boneCount];
        _rot = new Quaternion[_boneCount];
        _scale = new Vector3[_boneCount];

        var data = rig.Data;
        _eyeL = data.BoneIndex("eye.L");
        _eyeR = data.BoneIndex("eye.R");
        _earL = data.BoneIndex("ear.L");
        _earR = data.BoneIndex("ear.R");
        _earTipL = data.BoneIndex("ear_tip.L");
        _earTipR = data.BoneIndex("ear_tip.R");
        _nose = data.BoneIndex("nose");
        _jaw = data.BoneIndex("jaw");
        _head = data.BoneIndex("head");
        _body = data.BoneIndex("body");
        _chest = data.BoneIndex("chest");

        _nextBlink = Time.time + Random.Range(1.5f, 4f);
        _nextTwitch = Time.time + Random.Range(2f, 6f);
        _nextSniff = Time.time + Random.Range(1f, 3f);
    }

    public bool HasClip(string name) => _rig.Data.Clips.ContainsKey(name);

    /// <summary>
    /// Switch to a clip, fading over <paramref name="fade"/> seconds. Asking for the clip
    /// that is already playing does nothing, so callers can do it every frame without fear.
    /// </summary>
    public void Play(string name, float fade = 0.25f, float speed = 1f, bool restart = false)
    {
        // Speed is applied even when the clip name is unknown or already playing, so a repeat call
        // can still change the rate.
        _speed = speed;
        if (!_rig.Data.Clips.TryGetValue(name, out var clip)) return;
        // Same clip without restart is ignored, so per-frame calls don't reset the fade or the
        // time.
        if (clip == _current && !restart) return;

        _previous = _current;
        _previousTime = _time;
        _current = clip;
        _time = 0f;
        // Floored so a fade of 0 cannot divide by zero in Tick; it finishes within one frame
        // instead.
        _fadeDuration = Mathf.Max(fade, 0.0001f);
        // Nothing to fade *from* the first time around - start fully on it.
        _fade = _previous == null ? 1f : 0f;
    }

    /// <summary>Chew the jaw for the next <paramref name="seconds"/>.</summary>
    public void Chew(float seconds) => _chewUntil = Mathf.Max(_chewUntil, Time.time + seconds);

    /// <summary>Twitch the nose for the next <paramref name="seconds"/>.</summary>
    public void Sniff(float seconds) => _sniffUntil = Mathf.Max(_sniffUntil, Time.time + seconds);

    public void Tick(float dt)
    {
        if (_current == null) return;

        _time += dt * _speed;
        if (_previous != null) _previousTime += dt * _speed;
        // Example: with the default 0.25 s fade and dt = 0.05, the fade climbs by 0.2 each frame,
        // so five frames.
        _fade = Mathf.Min(1f, _fade + dt / _fadeDuration);

        Sample(_current, _time, _pos, _rot, _scale);

        // Blend in the outgoing pose while a fade is still in progress.
        if (_previous != null && _fade < 1f)
        {
            // SmoothStep eases the weight at both ends, so the blend neither starts nor stops
            // abruptly.
            float w = Mathf.SmoothStep(0f, 1f, _fade);
            for (int i = 0; i < _boneCount; i++)
            {
                SampleBone(_previous, _previousTime, i, out var opos, out var orot, out var oscale);
                _pos[i] = Vector3.Lerp(opos, _pos[i], w);
                _rot[i] = Quaternion.Slerp(orot, _rot[i], w);
                _scale[i] = Vector3.Lerp(oscale, _scale[i], w);
            }
        }
        else
        {
            // Once the fade is done the outgoing clip is dropped and never sampled again.
            _previous = null;
        }

        // Procedural layers multiply onto the sampled pose, so they must come after sampling and
        // blending and before the bones are written.
        ApplyProcedural(dt);

        var bones = _rig.Bones;
        for (int i = 0; i < _boneCount; i++)
        {
            bones[i].localPosition = _pos[i];
            bones[i].localRotation = _rot[i];
            bones[i].localScale = _scale[i];
        }
    }

    private void Sample(PigModelData.Clip clip, float time, Vector3[] pos, Quaternion[] rot, Vector3[] scale)
    {
        for (int b = 0; b < _boneCount; b++)
        {
            SampleBone(clip, time, b, out pos[b], out rot[b], out scale[b]);
        }
    }

    /// <summary>Interpolate one bone's component channels across a clip.</summary>
    private void SampleBone(PigModelData.Clip clip, float time, int bone,
        out Vector3 pos, out Quaternion rot, out Vector3 scale)
    {
        // Loops wrap at the last frame rather than at Frames, because the last stored frame is
        // taken to match the first. Example: 30 fps and 31 frames give a 1 s loop over f 0..30.
        float f = time * clip.Fps;
        int last = clip.Frames - 1;
        if (clip.Loop && last > 0)
            f = Mathf.Repeat(f, last);
        else
            f = Mathf.Clamp(f, 0f, last);

        int f0 = Mathf.FloorToInt(f);
        // Clamped so the last frame never reads past the end of the clip.
        int f1 = Mathf.Min(f0 + 1, last);
        float t = f - f0;

        // Frame-major layout: frame 2 of bone 5 in a 20-bone rig sits at 2*20+5 = 45.
        int a = f0 * _boneCount + bone;
        int b = f1 * _boneCount + bone;

        pos = Vector3.LerpUnclamped(clip.Positions[a], clip.Positions[b], t);
        rot = Quaternion.SlerpUnclamped(clip.Rotations[a], clip.Rotations[b], t);
        scale = Vector3.LerpUnclamped(clip.Scales[a], clip.Scales[b], t);
    }

    // Things a clip can't do because they ignore the clock: a blink has to land
    // on a random moment, an ear twitch doesn't play at all most of the time, a
    // sniff comes and goes on its own. They are layered on after the sampled pose.

    private void ApplyProcedural(float dt)
    {
        float now = Time.time;

        // Shut eyes for sleeping: flatten the eye bones. Eased so it does not snap.
        _eyesClosed = Mathf.MoveTowards(_eyesClosed, EyesClosed, dt * 1.5f);

        // Blink
        float blink = 0f;
        // Blinks only start and run while the eyes are mostly open; a blink in progress stops
        // advancing once they close past halfway.
        if (_eyesClosed < 0.5f)
        {
            if (_blinkTimer < 0f && now >= _nextBlink)
            {
                _blinkTimer = 0f;
                _nextBlink = now + Random.Range(2.5f, 6.5f);
            }
            if (_blinkTimer >= 0f)
            {
                _blinkTimer += dt;
                // Closes over 0.07 s, then opens over 0.13 s, for 0.2 s in all.
                blink = _blinkTimer < 0.07f ? _blinkTimer / 0.07f : 1f - (_blinkTimer - 0.07f) / 0.13f;
                if (_blinkTimer > 0.19999999f) _blinkTimer = -1f;
            }
        }

        float closed = Mathf.Max(_eyesClosed, Mathf.Clamp01(blink));
        // Eyes never flatten below 10% along Z, even when fully shut.
        float eyeOpen = Mathf.Lerp(1f, 0.1f, closed);
        // Flattens the bone along Z instead of moving an eyelid, so only the scale of the eye bone
        // changes.
        if (_eyeL >= 0) _scale[_eyeL].z *= eyeOpen;
        if (_eyeR >= 0) _scale[_eyeR].z *= eyeOpen;

        // Ear twitch - one ear only, which is the whole appeal of it
        if (Awake && _twitchTimer < 0f && now >= _nextTwitch)
        {
            _twitchTimer = 0f;
            _twitchSide = Random.value < 0.5f ? 0 : 1;
            _nextTwitch = now + Random.Range(2.5f, 8f);
        }
        if (_twitchTimer >= 0f)
        {
            _twitchTimer += dt;
            // One twitch lasts 0.28 s, following half a sine wave that peaks at -22 degrees.
            float p = _twitchTimer / 0.28f;
            float lift = Mathf.Sin(Mathf.Clamp01(p) * Mathf.PI) * -22f; // flicks up and settles
            int ear = _twitchSide == 0 ? _earL : _earR;
            int tip = _twitchSide == 0 ? _earTipL : _earTipR;
            if (ear >= 0) _rot[ear] *= Quaternion.Euler(lift, 0f, 0f);
            // The tip moves by 60% of the ear's angle, on top of the rotation it inherits from the
            // ear.
            if (tip >= 0) _rot[tip] *= Quaternion.Euler(lift * 0.6f, 0f, 0f);
            if (p >= 1f) _twitchTimer = -1f;
        }

        // Nose: a busier flutter while sniffing or eating.
        if (Awake && now >= _nextSniff)
        {
            _sniffUntil = now + Random.Range(0.6f, 1.6f);
            _nextSniff = now + Random.Range(2f, 6f);
        }
        if (_nose >= 0 && (now < _sniffUntil || now < _chewUntil))
        {
            // A 7 Hz flutter of ±5 degrees.
            float twitch = Mathf.Sin(now * Mathf.PI * 2f * 7f) * 5f;
            _rot[_nose] *= Quaternion.Euler(twitch, 0f, 0f);
        }

        // Jaw -- chattering takes over from chewing, since a cold pig isn't eating
        if (_jaw >= 0 && Chattering)
        {
            // Offset into 0..1 so the jaw only opens and never closes past its pose: 13 Hz, up to
            // 7 degrees.
            float shake = (Mathf.Sin(now * Mathf.PI * 2f * 13f) * 0.5f + 0.5f) * 7f;
            _rot[_jaw] *= Quaternion.Euler(shake, 0f, 0f);
        }
        else if (_jaw >= 0 && now < _chewUntil)
        {
            // Slower and wider than chattering: 4.5 Hz, up to 14 degrees.
            float bob = (Mathf.Sin(now * Mathf.PI * 2f * 4.5f) * 0.5f + 0.5f) * 14f;
            _rot[_jaw] *= Quaternion.Euler(bob, 0f, 0f);
        }

        // Ears back, for a cross or frightened pig
        if (EarsBack > 0.01f)
        {
            // Fully back (EarsBack = 1) lays the ears 34 degrees and the tips a further 20.4.
            float lay = 34f * EarsBack;
            if (_earL >= 0) _rot[_earL] *= Quaternion.Euler(lay, 0f, 0f);
            if (_earR >= 0) _rot[_earR] *= Quaternion.Euler(lay, 0f, 0f);
            if (_earTipL >= 0) _rot[_earTipL] *= Quaternion.Euler(lay * 0.6f, 0f, 0f);
            if (_earTipR >= 0) _rot[_earTipR] *= Quaternion.Euler(lay * 0.6f, 0f, 0f);
        }

        // Sea legs: the body rocking sideways.
        _hipSway = Mathf.MoveTowards(_hipSway, HipSway, dt * 3f);
        if (_hipSway > 0.01f)
        {
            // The phase keeps its value while the sway is off, so the rocking resumes from there
            // instead of jumping.
            _swayPhase += dt * Mathf.PI * 2f * 2.2f;
            float sway = Mathf.Sin(_swayPhase) * 9f * _hipSway;
            if (_body >= 0) _rot[_body] *= Quaternion.Euler(0f, 0f, sway);
            // The chest counter-rotates by 60%, so the upper body bends against the hips.
            if (_chest >= 0) _rot[_chest] *= Quaternion.Euler(0f, 0f, -sway * 0.6f);
        }

        // Look-at
        _headYaw = Mathf.MoveTowardsAngle(_headYaw, HeadYaw, dt * 120f);
        _headPitch = Mathf.MoveTowards(_headPitch, HeadPitch, dt * 110f);
        if (_head >= 0 && Mathf.Abs(_headYaw) > 0.01f) _rot[_head] *= Quaternion.Euler(0f, -_headYaw, 0f);
        if (_head >= 0 && Mathf.Abs(_headPitch) > 0.01f) _rot[_head] *= Quaternion.Euler(-_headPitch, 0f, 0f);
    }
}
