using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using GuineaPigsAndTreats.Audio;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace GuineaPigsAndTreats.Treats;

// The pea jar's effect. For thirty seconds the holder lets go of a little burst of air every
// few seconds. Each burst is a randomly chosen fraction of a jump straight up, a puff of green
// gas behind the head and around the feet, and a fart from the pig sound bank. Curing the
// poison, or clearing all statuses, ends it early.
//
// The push is applied to every bodypart, always straight up, scaled by the per-puff strength.

internal static class PeaGas
{
    // How long the gas lasts after a jar.
    public const float Seconds = 30f;

    // Per-puff strength as a fraction of the character's own jump impulse: enough for a visible
    // little hop now and then.
    private const float MinLift = 0.35f;
    private const float MaxLift = 0.60f;

    // Photon event so other players see and hear the puffs. Receivers look the character up by
    // its photon view.
    private const byte EventCode = 177;
    private const string EventTag = "GuineaPigs.PeaGas";

    private static Character s_character;
    private static float s_until;
    private static float s_next;

    public static bool Active => s_character != null && Time.time < s_until;

    public static void Init()
    {
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        Harmony.CreateAndPatchAll(typeof(CurePatches), Plugin.Id);
        PeaJarParts.Init();
    }

    public static void Begin(Character character)
    {
        // A refresh for the same character keeps the pending puff time, while a new or inactive
        // character gets a fresh first delay of 1.5 to 3 seconds.
        bool same = Active && s_character == character;
        s_character = character;
        s_until = Time.time + Seconds;
        if (!same)
        {
            s_next = Time.time + UnityEngine.Random.Range(1.5f, 3f);
        }
        // A refresh for the same character: the running puffs carry on uninterrupted.
        Plugin.Verbose($"Pea gas for {Seconds} s");
    }

    private static void End(string why)
    {
        if (!Active)
        {
            return;
        }
        // Just over; anything already puffed settles on its own (and the cloud reaps itself).
        s_until = 0f;
        Plugin.Verbose($"Pea gas over: {why}");
    }

    public static void Tick()
    {
        if (!Active || Time.time < s_next)
        {
            return;
        }
        Character character = s_character;
        // The next puff is scheduled before the downed check, so a dead or passed-out character
        // skips this puff instead of puffing as soon as they recover.
        s_next = Time.time + UnityEngine.Random.Range(3f, 6.5f);
        if (character.data.dead || character.data.passedOut || character.data.fullyPassedOut)
        {
            return;
        }
        float lift = UnityEngine.Random.Range(MinLift, MaxLift);
        Vector3 force = Vector3.up * (character.refs.movement.jumpImpulse * lift);
        // The jump state is set only off climbs; while climbing, the force still applies but no
        // jump is flagged.
        if (!character.data.isClimbing && !character.data.isRopeClimbing && !character.data.isVineClimbing)
        {
            character.data.sinceJump = 0f;
            character.data.isJumping = true;
        }
        foreach (Bodypart part in character.refs.ragdoll.partList)
        {
            part.AddForce(force, ForceMode.Acceleration);
        }
        Puff(character, lift);
        // Others see the puff only through this event, and ReceiverGroup.Others keeps the sender
        // from puffing twice. Offline there is nobody to tell.
        if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
        {
            // The payload layout (tag, view ID, lift) must match what OnEvent checks: three items,
            // a string, an int and a float.
            PhotonNetwork.RaiseEvent(EventCode, new object[] { EventTag, character.photonView.ViewID, lift },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
    }

    private static void OnEvent(EventData data)
    {
        // The tag check drops other traffic that happens to use the same event code.
        if (data.Code != EventCode || data.CustomData is not object[] args || args.Length != 3
            || args[0] as string != EventTag)
        {
            return;
        }
        if (args[1] is not int viewId || args[2] is not float lift)
        {
            return;
        }
        // If the sender's character can't be found here, the puff is silently dropped.
        PhotonView view = PhotonView.Find(viewId);
        if (view != null && view.TryGetComponent(out Character character))
        {
            // Remote puffs use the sender's lift, so cloud size and volume match, but no force is
            // applied here.
            Puff(character, lift);
        }
    }

    private static void Puff(Character character, float lift)
    {
        Bodypart head = character.GetBodypart(BodypartType.Head);
        if (head == null)
        {
            return;
        }
        // Out behind whatever way they're facing; the fallback covers an empty look direction.
        Vector3 back = -character.data.lookDirection_Flat;
        // A squared length under 0.01 means a length under 0.1.
        if (back.sqrMagnitude < 0.01f)
        {
            back = -character.transform.forward;
        }
        Vector3 at = head.transform.position + back.normalized * 0.13f + Vector3.up * 0.03f;
        Cloud cloud = Cloud.For(character);
        if (cloud != null)
        {
            Emit(cloud, at, back.normalized, lift);
        }
        // And it seeps through the terrain at their feet.
        if (cloud != null && Physics.Raycast(head.transform.position, Vector3.down, out RaycastHit hit, 2.5f,
            LayerMask.GetMask("Terrain", "Map"), QueryTriggerInteraction.Ignore))
        {
            // Only ground within 2.5 below the head seeps; with no hit there is no ground puff.
            EmitAround(cloud, hit.point + Vector3.up * 0.12f, lift);
        }
        // The sound: one of the recorded farts, pitched by a touch, from where it came out.
        AudioClip clip = PigSounds.Random(PigSound.Puff);
        // Without a clip the gas is still shown, just silent.
        if (clip == null)
        {
            return;
        }
        GameObject src = new("PeaGas pfft");
        src.transform.position = at;
        AudioSource audio = src.AddComponent<AudioSource>();
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.minDistance = 2f;
        audio.maxDistance = 25f;
        audio.pitch = UnityEngine.Random.Range(0.9f, 1.15f);
        // Through the game's own mix like every other item sound.
        if (SFX_Player.instance != null)
        {
            audio.outputAudioMixerGroup = SFX_Player.instance.defaultMixerGroup;
        }
        // Volume follows lift: 0.35 gives 0.69, 0.60 gives 0.79.
        audio.PlayOneShot(clip, 0.55f + 0.4f * lift);
        // A higher pitch plays faster, so the lifetime is divided by it. A 1 s clip at pitch 1.15
        // lasts about 0.87 s, plus 0.2 s of margin.
        UnityEngine.Object.Destroy(src, clip.length / audio.pitch + 0.2f);
    }

    // A handful of puffs out behind the head, drifting back and up, swelling and fading.
    private static void Emit(Cloud cloud, Vector3 at, Vector3 back, float lift)
    {
        // 7 + 8 × lift rounds to 10 puffs at the weakest lift and 12 at the strongest.
        int n = Mathf.RoundToInt(7f + 8f * lift);
        for (int i = 0; i < n; i++)
        {
            cloud.Emit(at + UnityEngine.Random.insideUnitSphere * 0.05f,
                (back + UnityEngine.Random.insideUnitSphere * 0.45f).normalized *
                    UnityEngine.Random.Range(0.15f, 0.4f) + Vector3.up * 0.08f,
                size: UnityEngine.Random.Range(0.16f, 0.3f), lifetime: UnityEngine.Random.Range(1.3f, 2.1f),
                alpha: 0.55f);
        }
    }

    // The terrain seep: puffs out over the ground, rising a little, lying low.
    private static void EmitAround(Cloud cloud, Vector3 feet, float lift)
    {
        // 7 + 6 × lift rounds to 9 puffs at the weakest lift and 11 at the strongest.
        int n = Mathf.RoundToInt(7f + 6f * lift);
        for (int i = 0; i < n; i++)
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector3 outward = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            cloud.Emit(feet + outward * UnityEngine.Random.Range(0f, 0.08f) +
                Vector3.up * UnityEngine.Random.Range(0f, 0.25f),
                outward * UnityEngine.Random.Range(0.1f, 0.28f) + Vector3.up * UnityEngine.Random.Range(0.12f, 0.3f),
                size: UnityEngine.Random.Range(0.22f, 0.36f), lifetime: UnityEngine.Random.Range(1.3f, 1.9f),
                alpha: 0.5f);
        }
    }

    // The cloud, built once: a soft round puff texture on a no-light particle blend.
    private static Material s_material;

    private static Material CloudMaterial()
    {
        if (s_material != null)
        {
            return s_material;
        }
        Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        if (shader == null)
        {
            Plugin.Log.LogWarning("Pea gas: no particle shader, the puffs are invisible.");
            return null;
        }
        s_material = new Material(shader) { name = "GuineaPigs PeaGas", mainTexture = SoftDot() };
        return s_material;
    }

    // One GameObject carries the whole emitter: no continuous emission (puffs come only from
    // Emit), simulated in the emitter's own space, fading in and out with age and swelling as
    // it goes.
    private static ParticleSystem MakeParticles(GameObject go, Material material)
    {
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // The system is stopped before it is configured, since Unity won't change the duration of
        // a playing system.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.duration = 1f;
        main.playOnAwake = false;
        // Local space lets the puffs ride along as the emitter trails the head; Emit converts
        // world positions to match.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        // A full puff emits at most 23 particles, each living up to 2.1 s, so 120 leaves room for
        // overlapping puffs.
        main.maxParticles = 120;
        main.gravityModifier = -0.02f;
        ParticleSystem.EmissionModule emission = ps.emission;
        emission.enabled = false;   // bursts only, via Emit
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = false;
        ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
        size.enabled = true;
        // Each particle grows from 0.6 to 1.8 times its start size.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.8f));
        ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
        color.enabled = true;
        Gradient fade = new();
        // Alpha goes 0 to 1 by 12% of the lifetime, then 0.6 at half, then 0 at the end,
        // multiplied with the start colour's alpha.
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
        color.color = fade;
        ParticleSystem.LimitVelocityOverLifetimeModule drag = ps.limitVelocityOverLifetime;
        drag.enabled = true;
        drag.dampen = 0.08f;
        drag.limit = new ParticleSystem.MinMaxCurve(0.05f);
        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        ps.Play();
        return ps;
    }

    // A round white blob fading to nothing at the edge.
    private static Texture2D SoftDot()
    {
        const int size = 64;
        // The texture has mipmaps; Apply below builds them.
        Texture2D texture = new(size, size, TextureFormat.RGBA32, true) { name = "GuineaPigs soft dot" };
        texture.wrapMode = TextureWrapMode.Clamp;
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres map onto -1..1. The falloff is 1 at the middle and 0 at radius 1
                // and beyond, so corners stay clear, then it is smoothstepped: halfway out gives
                // alpha 0.5.
                float u = (x + 0.5f) / size * 2f - 1f, v = (y + 0.5f) / size * 2f - 1f;
                float falloff = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                pixels[(y * size) + x] = new Color(1f, 1f, 1f, falloff * falloff * (3f - 2f * falloff));
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    // One emitter per character: an empty trailing the head by a moment, destroying itself once
    // the character is gone and the last puffs have faded.
    private static readonly Dictionary<Character, Cloud> s_clouds = new();

    private sealed class Cloud : MonoBehaviour
    {
        /// <summary>
        /// The exponential step is frame-rate independent and covers about 63% of the gap every
        /// 0.15 s.
        /// </summary>
        private const float Lag = 0.15f;    // seconds to follow

        private Character _character;
        private ParticleSystem _particles;

        public static Cloud For(Character character)
        {
            // The Unity null check catches a cloud that was destroyed but is still in the map.
            if (s_clouds.TryGetValue(character, out Cloud cloud) && cloud != null)
            {
                return cloud;
            }
            Material material = CloudMaterial();
            if (material == null)
            {
                return null;   // no shader, no puffs - quietly nothing
            }
            GameObject go = new("GuineaPigs PeaGas cloud");
            cloud = go.AddComponent<Cloud>();
            cloud._character = character;
            cloud._particles = MakeParticles(go, material);
            Bodypart head = character.GetBodypart(BodypartType.Head);
            // Starting at the head keeps the first puff from streaking in from the origin.
            go.transform.position = head != null ? head.transform.position : character.Center;
            s_clouds[character] = cloud;
            return cloud;
        }

        public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, float alpha)
        {
            ParticleSystem.EmitParams ep = new()
            {
                position = position - transform.position,
                velocity = velocity,
                startSize = size,
                startLifetime = lifetime,
                startColor = (Color32)Color.Lerp(new Color(0.62f, 0.78f, 0.34f, alpha),
                    new Color(0.78f, 0.84f, 0.5f, alpha - 0.1f), UnityEngine.Random.value),
                rotation = UnityEngine.Random.Range(0f, 360f),
            };
            _particles.Emit(ep, 1);
        }

        public int ParticleCount => _particles.particleCount;

        private void LateUpdate()
        {
            Bodypart head = _character != null ? _character.GetBodypart(BodypartType.Head) : null;
            if (head == null)
            {
                // With the character gone, the cloud lives on until its last particle fades.
                if (_particles.particleCount == 0)
                {
                    Destroy(gameObject);
                }
                return;
            }
            transform.position = Vector3.Lerp(transform.position, head.transform.position,
                1f - Mathf.Exp(-Time.deltaTime / Lag));
        }

        private void OnDestroy()
        {
            // The entry is removed only if it still points at this cloud, so a newer cloud for the
            // same character stays registered.
            if (_character != null && s_clouds.TryGetValue(_character, out Cloud cloud) && cloud == this)
            {
                s_clouds.Remove(_character);
            }
        }
    }

    // Cure the gas: curing the poison or clearing all statuses ends it early.
    private static class CurePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SubtractStatus))]
        private static void Subtracted(CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType, bool decreasedNaturally)
        {
            // Only deliberate cures count; the poison wearing off naturally leaves the gas
            // running.
            if (statusType == CharacterAfflictions.STATUSTYPE.Poison && !decreasedNaturally
                && __instance.character == s_character)
            {
                End("poison cured");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.ClearAllStatus))]
        private static void Cleared(CharacterAfflictions __instance)
        {
            // This also fires while no gas is running; End then does nothing.
            if (__instance.character == s_character)
            {
                End("all statuses cleared");
            }
        }
    }
}
