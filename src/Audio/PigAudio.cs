using System;
using System.Collections.Generic;
using GuineaPigsAndTreats.Pigs;
using UnityEngine;

namespace GuineaPigsAndTreats.Audio;

/// <summary>
/// A pig's sounds: a looping purr whose level follows its mood, and one-shot calls that queue
/// behind each other. Without a recorded purr, one is synthesised.
/// </summary>
internal sealed class PigAudio : MonoBehaviour
{
    /// <summary>
    /// The purr loops on its own source so that calls on _voice never cut it off.
    /// </summary>
    private AudioSource _purr;
    private AudioSource _voice;
    private float _pitchBase = 1f;
    private float _level;                  // smoothed, so a pig's mood isn't a switch
    private float _noiseSeed;
    private bool _recordedPurr;
    private float _voiceFreeAt;
    private float _nextPleasure;
    private readonly List<(float start, PigSound sound, float volume)> _queued = new();

    public float PurrLevel { get; set; }

    public void Setup(PigDefinition def)
    {
        var clip = PigSounds.Random(PigSound.Purr);
        _recordedPurr = clip != null;
        // When there is no recording, every pig shares the one synthesised purr clip.
        _purr = CreateSource(clip ?? PurrClip, maxDistance: 12f);
        _purr.loop = true;
        _voice = CreateSource(null, maxDistance: 30f);   // calls carry further than the purr
        _voice.volume = 1f;
        // Pitch scales with the inverse square root of size, so a pig at scale 0.25 sounds at
        // twice the pitch.
        _pitchBase = 1f / Mathf.Sqrt(def.Scale);         // a baby squeals higher
        _noiseSeed = UnityEngine.Random.value * 50f;
    }

    /// <summary>
    /// One call on the pig's voice. Calls queue rather than cut: a request while one is speaking,
    /// or one with a delay, plays later, or is dropped if three are already waiting.
    /// </summary>
    public void Play(PigSound sound, float volume = 1f, float delay = 0f)
    {
        if (delay > 0f || Time.time < _voiceFreeAt)
        {
            // A queued call waits for its delay and also for the end of the current call. Once
            // three are waiting, further requests are dropped.
            if (_queued.Count < 3) _queued.Add((Mathf.Max(Time.time + delay, _voiceFreeAt), sound, volume));
            return;
        }

        var clip = PigSounds.Random(sound);
        if (clip == null) return;

        // The mixer group is assigned again here in case SFX_Player did not exist yet when the
        // source was created in Setup.
        if (_voice.outputAudioMixerGroup == null && SFX_Player.instance != null)
            _voice.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
        _voice.pitch = _pitchBase * UnityEngine.Random.Range(0.95f, 1.06f);
        _voice.PlayOneShot(clip, Mathf.Clamp01(volume));
        // The voice counts as free once 80% of the clip's pitch-adjusted length has passed, so
        // calls overlap slightly.
        _voiceFreeAt = Time.time + (clip.length / _voice.pitch) * 0.8f;
    }

    /// <summary>A call is playing or waiting in the queue.</summary>
    public bool IsTalking => Time.time < _voiceFreeAt || _queued.Count > 0;

    private AudioSource CreateSource(AudioClip clip, float maxDistance)
    {
        var source = gameObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.playOnAwake = false;
        source.volume = 0f;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1.5f;
        source.maxDistance = maxDistance;
        source.dopplerLevel = 0f;
        if (SFX_Player.instance != null)
            source.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
        return source;
    }

    private void Update()
    {
        // A queued call plays once its time has come and the voice is free, whatever the purr does.
        for (var i = 0; i < _queued.Count; i++)
            if (Time.time >= _queued[i].start && Time.time >= _voiceFreeAt)
            {
                // At most one queued call is started per frame, and the loop breaks because
                // RemoveAt shifts the list.
                var (_, sound, volume) = _queued[i];
                _queued.RemoveAt(i);
                Play(sound, volume);
                break;
            }

        // At 1.5 units a second, the purr takes about 0.7 s to go from silent to full.
        _level = Mathf.MoveTowards(_level, PurrLevel, Time.deltaTime * 1.5f);

        // A content pig now and then lets out a recorded rumble.
        if (_level > 0.6f && Time.time >= _nextPleasure && PigSounds.HasRecordings(PigSound.Rumble))
        {
            // The rumble goes through Play, so it queues behind calls like any other sound.
            Play(PigSound.Rumble, 0.35f + 0.3f * _level);
            _nextPleasure = Time.time + UnityEngine.Random.Range(4f, 9f);
        }

        if (_level <= 0.01f)
        {
            if (_purr.isPlaying) _purr.Stop();
            return;
        }
        if (!_purr.isPlaying)
        {
            if (_purr.outputAudioMixerGroup == null && SFX_Player.instance != null)
                _purr.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
            // Starting at a random point keeps the looping purr from opening on the same pulse
            // every time.
            _purr.time = UnityEngine.Random.value * _purr.clip.length;   // two pigs don't purr in step
            _purr.Play();
        }

        var wobble = Mathf.PerlinNoise(Time.time * 6f, _noiseSeed);   // the slow fluctuation a real purr has

        // At a low level the purr drops to a fraction between bursts; the higher the level,
        // the steadier it gets.
        var excitement = Mathf.SmoothStep(0f, 1f, _level);
        // At a low level, noise below 0.45 cuts the purr to 15%; as excitement nears 1, that cut
        // fades out.
        var burst = Mathf.Lerp(wobble > 0.45f ? 1f : 0.15f, 1f, excitement);
        _purr.volume = Mathf.Pow(_level, 1.2f) * (_recordedPurr ? 0.9f : 0.75f) * burst;
        // A synthesised purr is given a wider pitch range than a recorded one: 0.9 to 1.08 against
        // 0.96 to 1.04.
        _purr.pitch = _pitchBase * (_recordedPurr ? 0.96f + 0.08f * _level : 0.9f + 0.18f * _level);
    }

    // --- synthesis -------------------------------------------------------

    private static AudioClip s_purrClip;

    /// <summary>
    /// The clip is synthesised on first use and then shared by every pig.
    /// </summary>
    private static AudioClip PurrClip => s_purrClip ??= SynthesisePurr();
    private const int SampleRate = 44100;

    /// <summary>
    /// A purr: a low harmonic tone pulsed about 24 times a second over a soft noise floor.
    /// One second long, played as a loop.
    /// </summary>
    private static AudioClip SynthesisePurr()
    {
        const float length = 1f;
        var data = new float[(int)(length * SampleRate)];
        var random = new System.Random(1234);
        var noise = 0f;

        for (var i = 0; i < data.Length; i++)
        {
            var t = i / (float)SampleRate;
            const float f0 = 118f;

            // Harmonics with falling amplitude make it sound "rolled" rather than a sine.
            var tone = Mathf.Sin(2 * Mathf.PI * f0 * t)
                     + 0.55f * Mathf.Sin(2 * Mathf.PI * 2 * f0 * t)
                     + 0.30f * Mathf.Sin(2 * Mathf.PI * 3 * f0 * t)
                     + 0.15f * Mathf.Sin(2 * Mathf.PI * 5 * f0 * t);

            // About 24 pulses a second, each a quick rise and an exponential fall.
            var pulse = t * 24f % 1f;
            // A rise over 12% of each roughly 42 ms pulse, about 5 ms, followed by an exponential
            // decay.
            var envelope = pulse < 0.12f ? pulse / 0.12f : Mathf.Exp(-(pulse - 0.12f) * 6f);

            noise += ((float)random.NextDouble() * 2f - 1f - noise) * 0.08f;   // low-passed air noise
            data[i] = (tone * 0.32f + noise * 0.9f) * envelope;
        }

        // Normalise, leaving headroom.
        var peak = 0f;
        for (var i = 0; i < data.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
        // There is no zero check here because the noise term always leaves the peak above zero.
        for (var i = 0; i < data.Length; i++) data[i] = data[i] / peak * 0.8f;

        var clip = AudioClip.Create("GuineaPigPurr", data.Length, 1, SampleRate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
