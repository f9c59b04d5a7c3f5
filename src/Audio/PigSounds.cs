using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GuineaPigsAndTreats.Audio;

internal static class PigSounds
{
    private const int Rate = 44100;

    private static readonly Dictionary<PigSound, AudioClip[]> s_clips = new();
    /// <summary>
    /// HasRecordings reads this set instead of checking whether clips exist, because synthesised
    /// chatter and rumble also fill the clip cache.
    /// </summary>
    private static readonly HashSet<PigSound> s_recorded = new();   // real recordings only - synthesis doesn't count

    /// <summary>True when recordings were found for the sound - otherwise it is synthesised or silent.</summary>
    public static bool HasRecordings(PigSound sound)
    {
        // Called only for its side effect of filling s_clips and s_recorded.
        Get(sound);
        return s_recorded.Contains(sound);
    }

    /// <summary>
    /// Recordings from the Sounds folder come first. Without any, chatter and the rumble are
    /// synthesised; every other sound stays empty.
    /// </summary>
    public static AudioClip[] Get(PigSound sound)
    {
        if (s_clips.TryGetValue(sound, out var clips)) return clips;

        clips = Load(sound);
        // Only clips found on disk are counted as recordings; synthesised fallbacks are added
        // later.
        if (clips.Length > 0) s_recorded.Add(sound);
        if (clips.Length == 0)
            clips = sound switch
            {
                PigSound.Chatter => new[] { SynthesiseChatter() },
                PigSound.Rumble => new[] { SynthesiseRumble() },
                _ => clips,
            };

        // Empty arrays are cached too, so a sound with no files and no synthesis never looks at
        // the disk again.
        s_clips[sound] = clips;
        return clips;
    }

    public static AudioClip Random(PigSound sound)
    {
        var clips = Get(sound);
        return clips.Length == 0 ? null : clips[UnityEngine.Random.Range(0, clips.Length)];
    }

    private static AudioClip[] Load(PigSound sound)
    {
        // Each sound has its own subfolder named after the enum value in lower case, for example
        // Sounds/chatter beside the plugin assembly.
        var folder = Path.Combine(Path.GetDirectoryName(typeof(PigSounds).Assembly.Location) ?? "", "Sounds", sound.ToString().ToLowerInvariant());
        if (!Directory.Exists(folder)) return Array.Empty<AudioClip>();

        var clips = new List<AudioClip>();
        foreach (var file in Directory.GetFiles(folder, "*.wav"))
        {
            try { clips.Add(ReadWav(file)); }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not load sound {file}: {e.Message}"); }
        }
        // Sorted by name, so the order doesn't depend on the file system.
        clips.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
        Plugin.Verbose($"Sounds: {clips.Count} x {sound}");
        return clips.ToArray();
    }

    /// <summary>
    /// The happiness rumble: a low harmonic tone pulsed about eleven times a second over
    /// low-passed noise, swelling in and dying away over its length.
    /// </summary>
    private static AudioClip SynthesiseRumble()
    {
        const float length = 2.4f;
        // The fixed seed makes the rumble sound the same on every run.
        var random = new System.Random(5);
        var data = new float[(int)(length * Rate)];

        var noise = 0f;
        for (var i = 0; i < data.Length; i++)
        {
            var t = i / (float)Rate;

            var tone = Mathf.Sin(2f * Mathf.PI * 82f * t)
                     + 0.6f * Mathf.Sin(2f * Mathf.PI * 164f * t)
                     + 0.35f * Mathf.Sin(2f * Mathf.PI * 246f * t);

            // Short attack and an exponential fall on every pulse.
            var beat = t * 11f % 1f;
            // The pulse rises for the first 15% of each beat and then decays; at 11 beats a second
            // that is a rise of about 14 ms.
            var beatEnv = beat < 0.15f ? beat / 0.15f : Mathf.Exp(-(beat - 0.15f) * 4f);

            // One swell over the whole clip.
            var swell = Mathf.Pow(Mathf.Sin(Mathf.PI * t / length), 2f);

            // This is a one-pole low-pass filter: each sample moves 5% of the way toward fresh
            // white noise.
            noise += ((float)random.NextDouble() * 2f - 1f - noise) * 0.05f;
            data[i] = (tone * 0.3f + noise * 1.2f) * beatEnv * swell;
        }

        return MakeClip("GuineaPigRumble", data);
    }

    private static AudioClip MakeClip(string name, float[] data)
    {
        var peak = 0f;
        foreach (var v in data) peak = Mathf.Max(peak, Mathf.Abs(v));
        // An all-zero buffer is left as it is, which avoids dividing by zero.
        if (peak > 0f)
            for (var i = 0; i < data.Length; i++) data[i] = data[i] / peak * 0.7f;

        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// The guinea-pig chatter - short bursts of filtered noise at irregular moments, each at its
    /// own level.
    /// </summary>
    private static AudioClip SynthesiseChatter()
    {
        const float length = 1.1f;
        // The fixed seed keeps the burst timing the same on every run.
        var random = new System.Random(77);
        var data = new float[(int)(length * Rate)];

        // Short bursts of high-passed noise, each decaying fast and at its own level.
        var t = 0.02f;
        while (t < length - 0.05f)
        {
            var start = (int)(t * Rate);
            var level = 0.55f + 0.45f * (float)random.NextDouble();
            var previous = 0f;
            // Each burst is at most 260 samples long, about 6 ms, and is cut off at the end of the
            // buffer.
            for (var i = 0; i < 260 && start + i < data.Length; i++)
            {
                var x = (float)random.NextDouble() * 2f - 1f;
                // The envelope has a time constant of 1.2 ms, about 53 samples, so each burst
                // fades long before the 260-sample cap.
                var highpass = (x - previous) * Mathf.Exp(-i / (Rate * 0.0012f));
                previous = x;
                data[start + i] += highpass * level * 0.5f;
            }
            t += (1f / 13f) * (0.7f + 0.6f * (float)random.NextDouble());   // about thirteen bursts a second
        }

        return MakeClip("GuineaPigChatter", data);
    }

    /// <summary>A minimal RIFF/WAVE reader - 16 bit PCM only.</summary>
    private static AudioClip ReadWav(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 12 || bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F')
            throw new InvalidDataException("not a RIFF file");

        int channels = 0, rate = 0, bits = 0;
        var offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
            // The chunk size is read as a little-endian value, the same as the host byte order on
            // the usual platforms.
            var size = BitConverter.ToInt32(bytes, offset + 4);
            var body = offset + 8;
            if (id == "fmt ")
            {
                // Format code 1 means integer PCM; any other code is rejected before the channel
                // and rate fields are read.
                if (BitConverter.ToInt16(bytes, body) != 1) throw new InvalidDataException("only PCM is supported");
                channels = BitConverter.ToInt16(bytes, body + 2);
                rate = BitConverter.ToInt32(bytes, body + 4);
                bits = BitConverter.ToInt16(bytes, body + 14);
            }
            else if (id == "data")
            {
                // A data chunk is accepted only after a 16-bit fmt chunk; if data came first, bits
                // would still be 0 and the file would be rejected.
                if (bits != 16 || channels < 1) throw new InvalidDataException($"unsupported format ({bits} bit, {channels} channels)");
                // The length is clamped to the bytes actually present, so a truncated file still
                // loads.
                var samples = Math.Min(size, bytes.Length - body) / 2;
                var data = new float[samples];
                var peak = 0f;
                for (var i = 0; i < samples; i++)
                {
                    data[i] = BitConverter.ToInt16(bytes, body + i * 2) / 32768f;
                    peak = Math.Max(peak, Math.Abs(data[i]));
                }
                // Quiet recordings are normalised; near-silence is left as it is.
                if (peak > 0.001f)
                {
                    var scale = 0.95f / peak;
                    for (var i = 0; i < samples; i++) data[i] *= scale;
                }

                // The per-channel length is the interleaved sample count divided by the channel
                // count.
                var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples / channels, channels, rate, false);
                clip.SetData(data, 0);
                return clip;
            }
            // Chunks are padded to an even length, so an odd size skips one extra byte.
            offset = body + size + (size & 1);
        }
        throw new InvalidDataException("no data chunk");
    }
}
