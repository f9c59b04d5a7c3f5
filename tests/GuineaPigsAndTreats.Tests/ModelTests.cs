/*
 * Checks the binary .gpig model format, the rig and animator built from it, the painted coats of
 * custom pigs, a summoned pig's animation states, and PigSounds' WAV loading and synthesis. Gpig
 * and Wav write small files in memory with BinaryWriter, which stores numbers little-endian, and
 * the tests load them back. Each test gets its own temporary folder and holder GameObject from the
 * field initialisers. Dispose destroys the holder, deletes the folder and runs a frame so the
 * destroy completes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using GuineaPigsAndTreats.Audio;
using GuineaPigsAndTreats.Models;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.Visuals;
using UnityEngine;
using Xunit;

namespace GuineaPigsAndTreats.Tests;

[Collection("Host")]
public class ModelTests : IDisposable
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), "gpig-model-" + Guid.NewGuid().ToString("N"));
    readonly GameObject _holder = new GameObject("ModelTests");

    public ModelTests()
    {
        Host.Clean();
        Directory.CreateDirectory(_folder);
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(_holder);
        Directory.Delete(_folder, true);
        Host.Frames(1);
    }

    [Fact]
    public void GpigLoadsWithBonesSubMeshesMaterialsAndClipsAndTheAnimatorPlaysIt()
    {
        File.WriteAllBytes(Path.Combine(_folder, "model.gpig"), Gpig());
        PigModelData data = PigModelData.Load(Path.Combine(_folder, "model.gpig"));
        // Parent -1 marks the root, and head hangs under bone 0.
        Assert.Equal(new[] { ("body", -1), ("head", 0) }, data.Bones.Select(b => (b.Name, b.Parent)));
        Assert.Equal(new[] { 6, 3 }, data.SubMeshes.Select(s => s.Indices.Length));
        Assert.Equal(new[] { "Fur", "Eyes" }, data.Materials.Select(m => m.Name));
        // Vertex 2's UV is (0.25, 0.25), and vertex 3, like vertex 2, is weighted to bone 1,
        // because Gpig writes i / 2 as the first bone index.
        Assert.Equal((new Vector2(0.25f, 0.25f), 1), (data.Uvs[2], data.Weights[3].boneIndex0));
        Assert.Equal((10f, 2, true), (data.Clips["Idle"].Fps, data.Clips["Idle"].Frames, data.Clips["Idle"].Loop));

        PigRig rig = PigRig.Create(_holder.transform, "modeltest-" + Guid.NewGuid(), _folder);
        Transform head = rig.Bone("head");
        Assert.Same(rig.Bones[0], head.parent);
        var animator = new PigAnimator(rig);
        animator.Play("Idle");
        animator.Tick(0.05f);
        // At 10 fps a 0.05 s tick is half a frame, so head y is halfway between 0.1 and 0.2: 0.15.
        Assert.Equal(0.15f, head.localPosition.y, 4);
        animator.Tick(0.05f);
        // After 0.1 s the looping two-key clip is back at its first key, so y is 0.1 again.
        Assert.Equal(0.1f, head.localPosition.y, 4);
    }

    [Fact]
    public void GpigWithAWrongMagicOrVersionIsRefused()
    {
        string path = Path.Combine(_folder, "model.gpig");
        File.WriteAllBytes(path, Gpig(magic: "GPIX"));
        Assert.Throws<InvalidDataException>(() => PigModelData.Load(path));
        // Create returns null for the bad file instead of throwing.
        Assert.Null(PigRig.Create(_holder.transform, "modeltest-" + Guid.NewGuid(), _folder));
        File.WriteAllBytes(path, Gpig(version: 2));
        Assert.Contains("version 2", Assert.Throws<InvalidDataException>(() => PigModelData.Load(path)).Message);
    }

    [Fact]
    public void ACustomPigsRigWearsACoatPaintedInItsPatternAndColours()
    {
        var pigs = new[] { CoatPattern.Dutch, CoatPattern.Belted }.Select(pattern => new CustomPig
        {
            Name = pattern.ToString(),
            Look = new PigLook { Pattern = pattern, Color1 = CoatColor.Golden, Color3 = CoatColor.White, Seed = 90210 },
        }).ToList();
        try
        {
            var coats = pigs.Select(pig =>
            {
                CustomPigs.Save(pig);
                PigRig rig = Host.Call(CustomPigs.Definition(pig)).Visual.GetComponentInChildren<PigRig>();
                // The coat texture arrives after the summon, so this waits up to 20 s for the
                // material to carry it.
                Assert.True(Host.Until(() => rig.Renderer.sharedMaterials[0].mainTexture.name.StartsWith("GuineaPig coat"), 20f));
                return ((Texture2D)rig.Renderer.sharedMaterials[0].mainTexture).GetPixels32();
            }).ToList();
            foreach (float[] rgb in new[] { PigLook.Rgb(CoatColor.Golden), PigLook.Rgb(CoatColor.White) })
                Assert.Contains(new Color32((byte)Math.Round(rgb[0] * 255.0), (byte)Math.Round(rgb[1] * 255.0), (byte)Math.Round(rgb[2] * 255.0), 255), coats[0]);
            Assert.NotEqual(coats[0], coats[1]);
        }
        finally
        {
            foreach (CustomPig pig in pigs)
            {
                PigSummoner.Forget(CustomPigs.Definition(pig));
                CustomPigs.Delete(pig);
            }
        }
    }

    [Fact]
    public void ACalledPigIsRiggedAndItsAnimatorPlaysIdleWhenStillAndWalksWhenMoving()
    {
        PigVisual visual = Host.Call(Host.Gerda).Visual;
        Assert.True(visual.HasModel);
        var animator = (PigAnimator)typeof(PigVisual).GetField("_animator", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(visual);
        Assert.True(Host.Until(() => animator.CurrentName == "Idle"));
        Host.Me.transform.position = new Vector3(8f, 0f, 0f);
        Assert.True(Host.Until(() => animator.CurrentName == "Walk_InPlace"));
    }

    [Fact]
    public void SoundsLoad16BitPcmSkipOtherFormatsAndSynthesiseChatterAndRumble()
    {
        string greet = Path.Combine(Path.GetDirectoryName(typeof(PigSounds).Assembly.Location), "Sounds", "greet");
        string[] written = { Path.Combine(greet, "hello.wav"), Path.Combine(greet, "float.wav") };
        try
        {
            File.WriteAllBytes(written[0], Wav(1, 16, 2, new short[] { 1000, -1000, 2000, -2000, 4000, -4000, 8000, -8000 }));
            File.WriteAllBytes(written[1], Wav(3, 32, 1, new short[] { 1000, 2000 }));
            ForgetSounds();
            AudioClip[] clips = PigSounds.Get(PigSound.Greet);
            Assert.Equal(new[] { "greet", "hello" }, clips.Select(c => c.name)); // the shipped blank and hello; float is skipped
            AudioClip clip = clips[1];
            Assert.Equal(("hello", 2, 4, 22050), (clip.name, clip.channels, clip.samples, clip.frequency));
            var samples = new float[8];
            clip.GetData(samples, 0);
            // The last sample, -8000, comes out as -0.95, so the loudest sample is scaled to 0.95
            // rather than divided by 32768.
            Assert.Equal(-0.95f, samples[7], 3);
            Assert.True(PigSounds.HasRecordings(PigSound.Greet));

            foreach (PigSound sound in new[] { PigSound.Chatter, PigSound.Rumble })
            {
                AudioClip synth = Assert.Single(PigSounds.Get(sound));
                var data = new float[synth.samples];
                synth.GetData(data, 0);
                // Synthesised chatter and rumble each have one clip peaking at 0.7 and count as
                // having no recordings.
                Assert.Equal(0.7f, data.Max(v => Math.Abs(v)), 3);
                Assert.False(PigSounds.HasRecordings(sound));
            }
            Assert.Empty(PigSounds.Get(PigSound.Purr));
        }
        finally
        {
            foreach (string file in written) File.Delete(file);
            ForgetSounds();
        }
    }

    static void ForgetSounds()
    {
        foreach (string field in new[] { "s_clips", "s_recorded" })
        {
            object cache = typeof(PigSounds).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            cache.GetType().GetMethod("Clear").Invoke(cache, null);
        }
    }

    // With an odd-sized chunk before the data.
    static byte[] Wav(short format, short bits, short channels, short[] samples)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        int size = samples.Length * bits / 8;
        // 48 = 4 for WAVE, 24 for the fmt chunk, 12 for the LIST chunk with its pad byte, and 8
        // for the data header.
        w.Write("RIFF"u8); w.Write(48 + size); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write(format); w.Write(channels); w.Write(22050);
        w.Write(22050 * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        // LIST declares 3 bytes but 4 are written: the fourth is the pad that odd-sized RIFF
        // chunks carry.
        w.Write("LIST"u8); w.Write(3); w.Write(new byte[4]);
        w.Write("data"u8); w.Write(size);
        // 16-bit samples are written raw; otherwise each becomes a 4-byte float, s / 32768.
        foreach (short s in samples) if (bits == 16) w.Write(s); else w.Write(s / 32768f);
        return stream.ToArray();
    }

    // Bones body and head, a fur quad with UVs in one corner, an eye triangle, and a looping 10 fps "Idle" raising the head.
    static byte[] Gpig(string magic = "GPIG", ushort version = 1)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        void S(string s) { byte[] b = Encoding.UTF8.GetBytes(s); w.Write((ushort)b.Length); w.Write(b); }
        void F(params float[] values) { foreach (float v in values) w.Write(v); }
        void U(params uint[] values) { foreach (uint v in values) w.Write(v); }
        w.Write(Encoding.ASCII.GetBytes(magic)); w.Write(version); S("testpig");
        w.Write((ushort)2);
        // Each bone is a name, a parent index and 10 floats; head's first three are (0, 0.1, 0.1).
        S("body"); w.Write((short)-1); F(0, 0, 0, 0, 0, 0, 1, 1, 1, 1);
        S("head"); w.Write((short)0); F(0, 0.1f, 0.1f, 0, 0, 0, 1, 1, 1, 1);
        // Two blocks of 16 floats with 1 at positions 0, 5, 10 and 15, that is, two 4x4 identity
        // matrices, one per bone.
        for (int i = 0; i < 32; i++) w.Write(i % 16 % 5 == 0 ? 1f : 0f);
        w.Write(4u);
        F(-0.05f, 0, -0.1f, 0.05f, 0, -0.1f, 0.05f, 0, 0.1f, -0.05f, 0, 0.1f);
        for (int i = 0; i < 4; i++) F(0, 1, 0);
        F(0, 0, 0.25f, 0, 0.25f, 0.25f, 0, 0.25f);
        // Per vertex: a first bone index of i / 2 (0, 0, 1, 1), six zero bytes, then the weights
        // (1, 0, 0, 0).
        for (int i = 0; i < 4; i++) { w.Write((ushort)(i / 2)); w.Write(new byte[6]); F(1, 0, 0, 0); }
        w.Write((ushort)2);
        // Each sub-mesh is a ushort, then an index count and the indices: 6 for the quad, 3 for
        // the eye.
        w.Write((ushort)0); U(6, 0, 2, 1, 0, 3, 2);
        w.Write((ushort)1); U(3, 0, 1, 2);
        w.Write((ushort)2);
        S("Fur"); S(""); F(0.8f, 0.6f, 0.4f, 1, 0.3f);
        S("Eyes"); S(""); F(0, 0, 0, 1, 0.9f);
        w.Write((ushort)1);
        S("Idle"); F(10); w.Write((ushort)2); w.Write((byte)1);
        // Two keys, one per frame, each with a pose for body then head; only head's y changes,
        // from 0.1 to 0.2.
        foreach (float y in new[] { 0.1f, 0.2f }) F(0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 0, y, 0.1f, 0, 0, 0, 1, 1, 1, 1);
        return stream.ToArray();
    }
}
