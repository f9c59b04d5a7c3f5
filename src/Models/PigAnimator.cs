using UnityEngine;

namespace GuineaPigsAndTreats.Models;

/// <summary>
/// Plays one baked clip at a time over the rig.
/// Switching animations blends from the current pose, so a smile fading into
/// a sit never snaps.  Sampling is linear by hand — a few dozen multiply-adds
/// per pig per frame, allocating nothing.
/// </summary>
internal sealed class PigAnimator
{
    private readonly PigRig _rig;
    private readonly int _boneCount;
    // pose work buffers, written each tick and blended in place
    private readonly Vector3[] _pos;
    private readonly Quaternion[] _rot;
    private readonly Vector3[] _scale;

    // bone indices for the procedural overlays
    private readonly int _eyeL, _eyeR, _earL, _earR, _earTipL, _earTipR, _nose, _jaw, _head, _body, _chest;

    public PigAnimator(PigRig rig)
    {
        _rig = rig;
        _boneCount = rig.Bones.Length;
        _pos = new Vector3[_boneCount];
        _rot = new Quaternion[_boneCount];
        _scale = new Vector3[_boneCount];

        // BoneIndex results below zero count as missing bones. Each overlay checks for this and
        // skips them, so a rig without some bones still animates.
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

        // Random first times keep several pigs from blinking, twitching or sniffing in step.
        _nextBlink = Time.time + Random.Range(1.5f, 4f);
        _nextTwitch = Time.time + Random.Range(2f, 6f);
        _nextSniff = Time.time + Random.Range(1f, 3f);
    }

    /// <summary>True while a clip by this name exists.  Keeps the state machines
    /// together when one pig's repertoire is smaller than another's.</summary>
    public bool HasClip(string name) => _rig.Data.Clips.ContainsKey(name);

    // -- playback -------------------------------------------------------------

    public string CurrentName => _current?.Name ?? "";

    /// <summary>
    /// Awake gates only new ear twitches and automatic sniffs. Blinking runs regardless.
    /// </summary>
    public bool Awake { get; set; } = true;

    /// <summary>True once the current clip has played through without looping.</summary>
    public bool CurrentFinished =>
        _current != null && !_current.Loop && _time >= _current.Duration;

    private PigModelData.Clip _current, _previous;
    private float _time, _previousTime;
    private float _fade = 1f, _fadeDuration = 0.25f;
    private float _speed = 1f;

    public void Play(string name, float fade = 0.25f, float speed = 1f, bool restart = false)
    {
        // Speed is set before the lookup, so calling Play with the current clip still changes its
        // rate.
        _speed = speed;
        if (!_rig.Data.Clips.TryGetValue(name, out var clip)) return;
        if (clip == _current && !restart) return;

        _previous = _current;
        _previousTime = _time;
        _current = clip;
        _time = 0f;
        // The floor keeps the division in Tick off zero. With no previous clip there is nothing to
        // blend from, so it starts fully faded in.
        _fadeDuration = Mathf.Max(fade, 0.0001f);
        _fade = _previous == null ? 1f : 0f;
    }

    public void Tick(float dt)
    {
        if (_current == null) return;
        _time += dt * _speed;
        // The outgoing clip keeps advancing so it does not freeze mid-blend.
        if (_previous != null) _previousTime += dt * _speed;
        _fade = Mathf.Min(1f, _fade + dt / _fadeDuration);

        Sample(_current, _time, _pos, _rot, _scale);

        if (_previous != null && _fade < 1f)
        {
            // SmoothStep eases the 0 to 1 fade at both ends. Once the fade reaches 1, the previous
            // clip is dropped.
            float t = Mathf.SmoothStep(0f, 1f, _fade);
            for (int i = 0; i < _boneCount; i++)
            {
                SampleBone(_previous, _previousTime, i,
                    out var op, out var orot, out var os);
                _pos[i] = Vector3.Lerp(op, _pos[i], t);
                _rot[i] = Quaternion.Slerp(orot, _rot[i], t);
                _scale[i] = Vector3.Lerp(os, _scale[i], t);
            }
        }
        else
        {
            _previous = null;
        }

        // Overlays multiply onto a pose that Sample rewrote for every bone this tick, so their
        // rotations never accumulate across frames.
        ApplyProcedural(dt);

        var bones = _rig.Bones;
        for (int i = 0; i < _boneCount; i++)
        {
            bones[i].localPosition = _pos[i];
            bones[i].localRotation = _rot[i];
            bones[i].localScale = _scale[i];
        }
    }

    private void Sample(PigModelData.Clip clip, float time,
                        Vector3[] pos, Quaternion[] rot, Vector3[] scale)
    {
        for (int i = 0; i < _boneCount; i++)
            SampleBone(clip, time, i, out pos[i], out rot[i], out scale[i]);
    }

    private void SampleBone(PigModelData.Clip clip, float time, int bone,
                            out Vector3 pos, out Quaternion rot, out Vector3 scale)
    {
        float framePos = time * clip.Fps;
        int last = clip.Frames - 1;
        // Looping wraps over last, not Frames, so the final frame is only ever reached as blend
        // target b and should match frame 0 for a seamless loop. Example: 10 frames at 30 fps,
        // time 0.35 gives framePos 10.5, wrapped to 1.5, so a is 1, b is 2 and t is 0.5.
        if (clip.Loop && last > 0) framePos = Mathf.Repeat(framePos, last);
        else framePos = Mathf.Clamp(framePos, 0f, last);

        int a = Mathf.FloorToInt(framePos);
        // Keys are stored frame-major, one entry per bone per frame. A one-frame clip clamps to 0
        // and gives a = b = 0.
        int b = Mathf.Min(a + 1, last);
        float t = framePos - a;
        int ia = a * _boneCount + bone;
        int ib = b * _boneCount + bone;

        pos = Vector3.LerpUnclamped(clip.Positions[ia], clip.Positions[ib], t);
        rot = Quaternion.SlerpUnclamped(clip.Rotations[ia], clip.Rotations[ib], t);
        scale = Vector3.LerpUnclamped(clip.Scales[ia], clip.Scales[ib], t);
    }

    // -- procedural overlays --------------------------------------------------
    //
    // Everything here works on the sampled pose before it is applied.  Eyes and
    // ears have to live somewhere nothing else writes, or blinking and ear
    // twitches would fight the clips every frame.

    private float _nextBlink, _nextTwitch, _nextSniff;
    private float _blinkTimer = -1f;
    private float _twitchTimer = -1f;
    private int _twitchSide;
    private float _sniffUntil;
    private float _chewUntil;

    /// <summary>Squint: eyes held mostly closed, added on top of the clip.</summary>
    public float EyesClosed { get; set; }

    private float _eyesClosed;

    /// <summary>Yaw of the head toward an interest point, in degrees.</summary>
    public float HeadYaw { get; set; }
    public float HeadPitch { get; set; }

    private float _headYaw, _headPitch, _hipSway, _swayPhase;

    /// <summary>0 to 1, a slow side-to-side lean of the body.</summary>
    public float HipSway { get; set; }

    /// <summary>Drives a quick jaw tremor.</summary>
    public bool Chattering { get; set; }

    /// <summary>Lower the ears back against the head.  Used for alarm.</summary>
    public float EarsBack { get; set; }

    public void Sniff(float seconds) => _sniffUntil = Mathf.Max(_sniffUntil, Time.time + seconds);
    public void Chew(float seconds) => _chewUntil = Mathf.Max(_chewUntil, Time.time + seconds);

    private void ApplyProcedural(float dt)
    {
        float now = Time.time;

        // -- eyes: a quick blink every few seconds -----------------------------
        _eyesClosed = Mathf.MoveTowards(_eyesClosed, EyesClosed, dt * 1.5f);
        float blink = 0f;
        // No blinking while the eyes are half or more closed. EyesClosed is approached at 1.5 per
        // second, so going from 0 to 1 takes about 0.67 s.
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
                // Closes in 0.07 s, opens over 0.13 s and ends at 0.20 s. A closed value of 1
                // squashes the eye's z scale to 0.10.
                blink = _blinkTimer < 0.07f
                    ? _blinkTimer / 0.07f
                    : 1f - (_blinkTimer - 0.07f) / 0.13f;
                if (_blinkTimer > 0.20f) _blinkTimer = -1f;
            }
        }
        float closed = Mathf.Max(_eyesClosed, Mathf.Clamp01(blink));
        float squash = Mathf.Lerp(1f, 0.10f, closed);
        if (_eyeL >= 0) _scale[_eyeL].z *= squash;
        if (_eyeR >= 0) _scale[_eyeR].z *= squash;

        // -- ears: a single twitch back every few seconds ---------------------
        if (Awake && _twitchTimer < 0f && now >= _nextTwitch)
        {
            _twitchTimer = 0f;
            _twitchSide = Random.value < 0.5f ? 0 : 1;
            _nextTwitch = now + Random.Range(2.5f, 8f);
        }
        if (_twitchTimer >= 0f)
        {
            _twitchTimer += dt;
            // The dip goes from 0 to -22° and back over 0.28 s, and the tip gets 60% of it, about
            // -13°. Only starting a twitch needs Awake, so one already running finishes.
            float k = _twitchTimer / 0.28f;
            float dip = Mathf.Sin(Mathf.Clamp01(k) * Mathf.PI) * -22f;
            int bone = _twitchSide == 0 ? _earL : _earR;
            int tip = _twitchSide == 0 ? _earTipL : _earTipR;
            if (bone >= 0) _rot[bone] *= Quaternion.Euler(dip, 0f, 0f);
            if (tip >= 0) _rot[tip] *= Quaternion.Euler(dip * 0.6f, 0f, 0f);
            if (k >= 1f) _twitchTimer = -1f;
        }

        // -- sniffing: the nose twitches while it pokes around ----------------
        if (Awake && now >= _nextSniff)
        {
            // No new sniffs start while not Awake, but Sniff() calls and chewing still move the
            // nose. A longer sniff already asked for keeps its end.
            _sniffUntil = Mathf.Max(_sniffUntil, now + Random.Range(0.6f, 1.6f));
            _nextSniff = now + Random.Range(2f, 6f);
        }
        if (_nose >= 0)
        {
            bool sniffing = now < _sniffUntil;
            bool chewing = now < _chewUntil;
            if (sniffing || chewing)
            {
                // 7 Hz, ±5°.
                float twitch = Mathf.Sin(now * Mathf.PI * 2f * 7f) * 5f;
                _rot[_nose] *= Quaternion.Euler(twitch, 0f, 0f);
            }
        }

        // -- jaw: chatter takes priority over chew ----------------------------
        if (_jaw >= 0 && Chattering)
        {
            // 13 Hz, 0 to 7°. Chewing runs at 4.5 Hz, 0 to 14°.
            float chatter = (Mathf.Sin(now * Mathf.PI * 2f * 13f) * 0.5f + 0.5f) * 7f;
            _rot[_jaw] *= Quaternion.Euler(chatter, 0f, 0f);
        }
        else if (_jaw >= 0 && now < _chewUntil)
        {
            // a slower, deeper chew
            float chew = (Mathf.Sin(now * Mathf.PI * 2f * 4.5f) * 0.5f + 0.5f) * 14f;
            _rot[_jaw] *= Quaternion.Euler(chew, 0f, 0f);
        }

        // -- ears back ---------------------------------------------------------
        if (EarsBack > 0.01f)
        {
            // At EarsBack 1 the ears fold 34° and the tips 20.4°, composed after any twitch.
            float back = 34f * EarsBack;
            if (_earL >= 0) _rot[_earL] *= Quaternion.Euler(back, 0f, 0f);
            if (_earR >= 0) _rot[_earR] *= Quaternion.Euler(back, 0f, 0f);
            if (_earTipL >= 0) _rot[_earTipL] *= Quaternion.Euler(back * 0.6f, 0f, 0f);
            if (_earTipR >= 0) _rot[_earTipR] *= Quaternion.Euler(back * 0.6f, 0f, 0f);
        }

        // -- hip sway: a slow lean to one side and back ------------------------
        _hipSway = Mathf.MoveTowards(_hipSway, HipSway, dt * 3f);
        if (_hipSway > 0.01f)
        {
            _swayPhase += dt * Mathf.PI * 2f * 2.2f;
            // 2.2 Hz lean, up to ±9° at HipSway 1. The chest leans the other way by 60% of that.
            float lean = Mathf.Sin(_swayPhase) * 9f * _hipSway;
            if (_body >= 0) _rot[_body] *= Quaternion.Euler(0f, 0f, lean);
            if (_chest >= 0) _rot[_chest] *= Quaternion.Euler(0f, 0f, -lean * 0.6f);
        }

        // -- head tracking -----------------------------------------------------
        _headYaw = Mathf.MoveTowardsAngle(_headYaw, HeadYaw, dt * 120f);
        // Yaw follows at 120° per second and takes the short way across ±180°. Pitch follows at
        // 110° per second. Both are applied negated.
        _headPitch = Mathf.MoveTowards(_headPitch, HeadPitch, dt * 110f);
        if (_head >= 0 && Mathf.Abs(_headYaw) > 0.01f)
            _rot[_head] *= Quaternion.Euler(0f, -_headYaw, 0f);
        if (_head >= 0 && Mathf.Abs(_headPitch) > 0.01f)
            _rot[_head] *= Quaternion.Euler(-_headPitch, 0f, 0f);
    }

}
