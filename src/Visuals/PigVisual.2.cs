/*
 * Builds a pig's visual under a child pivot and animates it each frame. Build makes the pivot,
 * then either a rigged model driven by a PigAnimator or a sphere placeholder, and caches bones and
 * renderers. Callers set state properties such as Speed, State, Purr, LookTarget, Begging and
 * ReachUp, and trigger one-shot reactions (Hop, Shake, Lunge, Popcorn, Gesture) that only arm
 * timers or counters. LateUpdate turns these into clip choices and head pose on the animator, then
 * layers offsets onto the pivot, then places any held flake at the nose. Build must run first,
 * because the pivot is written every frame.
 */
using System;
using GuineaPigsAndTreats.Models;
using GuineaPigsAndTreats.Pigs;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace GuineaPigsAndTreats.Visuals
{
    /// <summary>Drives a pig's look: clip choice, head gestures and hops, shakes and pops on a pivot.</summary>
    [DefaultExecutionOrder(31010)]
    internal sealed class PigVisual : MonoBehaviour
    {
        /// <summary>
        /// Seconds per hop arc; repeated hops chain back to back.
        /// </summary>
        private const float HopDuration = 0.32f;
        /// <summary>
        /// Peak hop lift before multiplying by _baseScale; also used for Center's height above the
        /// pivot.
        /// </summary>
        private const float HopHeight = 0.09f;
        private const float ShakeDuration = 0.6f;
        /// <summary>
        /// Also reused as the blend time for lying down and the sniff length.
        /// </summary>
        private const float PopDuration = 0.2f;

        private Transform _pivot;
        private MaterialPropertyBlock _block;
        private Renderer[] _renderers = Array.Empty<Renderer>();

        private PigRig _rig;
        private PigAnimator _animator;
        private Transform _headBone;
        private Transform _hipsBone;
        public float Speed { get; set; }
        public PigState State { get; set; }
        public float Purr { get; set; }
        public Vector3? LookTarget { get; set; }
        public bool Begging { get; set; }
        private float _walkPhase;
        public float ReachUp { get; set; }
        public float CurrentReachUp { get; private set; }
        public float? HeadPitchOverride { get; set; }
        private int _hopsLeft;
        /// <summary>
        /// Each effect timer is -1 while idle and otherwise counts the effect's elapsed seconds
        /// from 0.
        /// </summary>
        private float _hopTimer = -1f;
        private float _shakeTimer = -1f;
        private float _popTimer = -1f;
        private float _lungeTimer = -1f;
        private bool _shown = true;
        private float _baseScale = 1f;
        private Transform _noseBone;
        private Transform _flake;
        private float _flakeSize;
        private int _popcornsLeft;

        /// the eating mouth: the nose bone, or a fixed point ahead of the head.
        public Vector3 Nose => _noseBone != null
            ? _noseBone.position
            : transform.TransformPoint(new Vector3(0f, 0.1f, 0.23f) * _baseScale);

        /// <summary>
        /// False when the placeholder was built, since _rig stays null then.
        /// </summary>
        public bool HasModel => _rig != null;


        /// <summary>Just above the head bone; falls back to a fixed point over the front of the body.</summary>
        public Vector3 BackFront => _headBone != null
            ? _headBone.position + Vector3.up * 0.06f * _baseScale
            : transform.TransformPoint(new Vector3(0f, 0.17f, 0.08f) * _baseScale);

        /// <summary>
        /// Mirrors BackFront using the bone named "body", or a fixed point over the rear.
        /// </summary>
        public Vector3 BackRear => _hipsBone != null
            ? _hipsBone.position + Vector3.up * 0.06f * _baseScale
            : transform.TransformPoint(new Vector3(0f, 0.15f, -0.15f) * _baseScale);

        public void Build(PigDefinition def, float size = 1f)
        {
            // Example: Scale 1.2 with size 0.5 gives 0.6. Every offset below is multiplied by this
            // value.
            _baseScale = def.Scale * size;
            _pivot = new GameObject("Pivot").transform;
            _pivot.SetParent(transform, false);
            _pivot.localScale = Vector3.one * _baseScale;

            _rig = PigRig.Create(_pivot, def);
            if (_rig != null)
            {
                if (def.Look != null) CoatTextures.Dress(_rig, def.Look);
                _animator = new PigAnimator(_rig);
                _animator.Play("Idle", 0f);
                _headBone = _rig.Bone("head");
                _noseBone = _rig.Bone("nose");
                _hipsBone = _rig.Bone("body");
                // Captured in root-local space at build time, before any reaction moves the pivot.
                // Riding poses therefore use the rest position of the head.
                if (_headBone != null)
                    _headLocal = transform.InverseTransformPoint(_headBone.position);
            }
            else
            {
                PlaceholderModel.Build(_pivot, def);
                // The placeholder has no head bone, so a fixed head point is used, scaled like the
                // parts.
                _headLocal = new Vector3(0f, 0.11f, 0.15f) * _baseScale;
            }
            // Inactive children are included so highlighting reaches every part.
            _renderers = GetComponentsInChildren<Renderer>(true);
        }

        public void SetShown(bool shown)
        {
            // Repeating the current state does nothing, so the pop does not replay.
            if (_shown == shown) return;
            _shown = shown;
            gameObject.SetActive(shown);
            if (shown) _popTimer = 0f; // pop back in when shown again
        }

        private static readonly int InteractableId = Shader.PropertyToID("_Interactable");

        /// <summary>Toggles the _Interactable shader flag on every renderer of the pig.</summary>
        public void SetHighlighted(bool highlighted)
        {
            // Created once and reused; GetPropertyBlock refills it from each renderer so that
            // renderer's other overrides survive.
            _block ??= new MaterialPropertyBlock();
            foreach (Renderer r in _renderers)
            {
                r.GetPropertyBlock(_block);
                _block.SetFloat(InteractableId, highlighted ? 1f : 0f);
                r.SetPropertyBlock(_block);
            }
        }

        /// <summary>True while the pig is posed on a rider's head.</summary>
        public bool Riding { get; private set; }

        /// <summary>A point above the pivot, independent of the head's pose.</summary>
        public Vector3 Center => _pivot.position + Vector3.up * HopHeight * _baseScale;

        private Vector3 _headLocal = new Vector3(0f, 0.11f, 0.15f);

        /// <summary>Places the pig so its head point lands on the head target, under the given rotation and scale.</summary>
        public void SetRidingPose(Vector3 headTarget, Quaternion rotation, float scale)
        {
            Riding = true;
            transform.localScale = Vector3.one * scale;
            // The rotated, scaled head point is subtracted from the target so the head lands on
            // it. Example: _headLocal (0, 0.11, 0.15), scale 2, identity rotation puts the root at
            // headTarget minus (0, 0.22, 0.30).
            transform.SetPositionAndRotation(headTarget - rotation * (_headLocal * scale), rotation);
        }

        public void ClearRiding()
        {
            // Resets to identity local values, so the parent decides where the pig stands again.
            if (!Riding) return;
            Riding = false;
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Returns false when there is no animator or no Popcorn clip, and nothing is queued.
        /// Requests merge by maximum: with 2 left, Popcorn(1) keeps 2.
        /// </summary>
        public bool Popcorn(int count)
        {
            if (_animator == null || !_animator.HasClip("Popcorn")) return false;
            _popcornsLeft = Mathf.Max(_popcornsLeft, count);
            return true;
        }

        public void Hop(int count = 1)
        {
            // Hop counts merge by maximum too, and the timer restarts only when idle, so a hop in
            // flight is not cut short.
            _hopsLeft = Mathf.Max(_hopsLeft, count);
            if (_hopTimer < 0f) _hopTimer = 0f;
        }

        /// <summary>
        /// Restarts the shake from zero even if one is running.
        /// </summary>
        public void Shake() => _shakeTimer = 0f;

        /// <summary>A headbutt: one quick forward jab.</summary>
        public void Lunge() => _lungeTimer = 0f;

        public void Chew(float seconds) => _animator?.Chew(seconds);

        /// <summary>
        /// Holds end times in Time.time seconds, indexed by the gesture's integer value. A later
        /// shorter call overwrites and so can end a gesture early.
        /// </summary>
        private readonly float[] _gestureUntil = new float[7];
        public void Gesture(PigGesture gesture, float seconds)
            => _gestureUntil[(int)gesture] = Time.time + seconds;
        private bool Doing(PigGesture gesture) => Time.time < _gestureUntil[(int)gesture];

        private void LateUpdate()
        {
            // Order matters: the animator ticks first so the nose bone is posed, reactions then
            // move the pivot, and the flake is placed last so it follows this frame's pose.
            float dt = Time.deltaTime;
            if (_animator != null) AnimateModel(dt);
            ApplyReactions(dt);
            PlaceFlake();
        }

        /// <summary>Held in the mouth: a flat green crumble that shrinks as it is eaten.</summary>
        public void HoldFlake(Mesh mesh, Material material)
        {
            // Only one flake is held at a time.
            DropFlake();
            var go = new GameObject("Flake") { layer = gameObject.layer };
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material != null
                ? material
                : PeakMaterials.Solid(new Color(0.68f, 0.82f, 0.4f), 0.2f, halo: true);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            _flake = go.transform;
            // Target world-space edge length; SetFlakeLeft divides by the pig's lossy scale to
            // keep it there.
            _flakeSize = 0.013f * _baseScale / 1.3f;
            SetFlakeLeft(1f);
            PlaceFlake();
        }

        public void SetFlakeLeft(float share)
        {
            if (_flake == null) return;
            // A share of 0.25 gives half the edge length (square root), so the visible area is a
            // quarter. Any share of 0.02 or less removes the flake.
            if (share <= 0.02f) { DropFlake(); return; }
            // area-based eating, independent of the pig's current scale
            _flake.localScale = Vector3.one * (_flakeSize * Mathf.Sqrt(share)
                / Mathf.Max(transform.lossyScale.x, 0.0001f));
        }

        public void DropFlake()
        {
            if (_flake != null) Destroy(_flake.gameObject);
            _flake = null;
        }

        private void PlaceFlake()
        {
            if (_flake == null) return;
            // Sits slightly ahead of and below the nose, tilted 80 degrees so it lies nearly flat.
            _flake.position = Nose + transform.forward * (0.006f * _baseScale)
                - transform.up * (0.012f * _baseScale);
            _flake.rotation = transform.rotation * Quaternion.Euler(80f, 0f, 0f);
        }

        private void AnimateModel(float dt)
        {
            PigAnimator a = _animator;
            // Whether the pig is in a curled pose is read from the current clip name.
            bool tucked = a.CurrentName == "LieDown_Tucked" || a.CurrentName == "Rest_Tucked";
            if (Riding)
            {
                // on a rider's head: curled up, awake and looking around
                a.Play("Rest_Tucked", 0.15f);
                a.EyesClosed = 0f;
                a.Awake = true;
                // Sways up to 30 degrees either way; the instance ID offsets the phase so several
                // riding pigs do not turn in step.
                a.HeadYaw = Mathf.Sin(Time.time * 0.6f + GetInstanceID() * 0.37f) * 30f;
                a.Tick(dt);
                return;
            }

            switch (State)
            {
                case PigState.Sleeping:
                case PigState.Resting:
                    // LieDown_Tucked plays first, and Rest_Tucked takes over once it has finished.
                    if (!tucked) a.Play("LieDown_Tucked", PopDuration);
                    // both hold the curled-up pose; only Resting keeps the eyes open
                    else if (a.CurrentName == "LieDown_Tucked" && a.CurrentFinished)
                        a.Play("Rest_Tucked", 0.4f);
                    a.EyesClosed = State == PigState.Sleeping ? 1f : 0f;
                    a.Awake = State != PigState.Sleeping;
                    break;

                default:
                    a.EyesClosed = 0f;
                    a.Awake = true;
                    // Leaving a curled pose always goes through GetUp_Tucked, and the other clips
                    // wait until it finishes.
                    if (tucked) a.Play("GetUp_Tucked", 0.15f, 1.6f);
                    else if (a.CurrentName != "GetUp_Tucked" || a.CurrentFinished)
                    {
                        // finish the jump that is playing first; queued jumps come before
                        // groom, beg, walk and idle
                        if (a.CurrentName != "Popcorn" || a.CurrentFinished)
                        {
                            if (_popcornsLeft > 0)
                            {
                                _popcornsLeft--;
                                // A pending popcorn jump wins over every other clip, and one count
                                // is used per jump.
                                a.Play("Popcorn", 0.08f, 1f, true);
                            }
                            else if (Doing(PigGesture.Groom) && a.HasClip("Groom"))
                                a.Play("Groom", 0.25f);
                            else if (Begging && Speed < 0.08f && a.HasClip("Beg"))
                                a.Play("Beg", 0.35f);
                            else if (Speed > 0.08f)
                                a.Play("Walk_InPlace", 0.15f, Mathf.Clamp(Speed * 2.2f, 1f, 4.5f));
                            else
                                a.Play("Idle", 0.3f);
                        }
                    }
                    break;
            }

            if (LookTarget != null)
            {
                Vector3 local = transform.InverseTransformPoint(LookTarget.Value);
                // Yaw is measured in the pig's own space: a target straight to the right gives 90
                // degrees, which is clamped to 40.
                float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                a.HeadYaw = Mathf.Clamp(yaw, -40f, 40f);
            }
            else a.HeadYaw = 0f;

            // Runs after HeadYaw is set, so the groom fallback's sway adds onto the look
            // direction.
            ApplyGestures(a);
            a.Tick(dt);
        }

        /// <summary>Gestures are head poses and reactions, never locomotion or sleep.</summary>
        private void ApplyGestures(PigAnimator animator)
        {
            // Pitch priority is ChinUp, then HeadDown, then LookUp. Sniff, the groom fallback and
            // HeadPitchOverride can each replace that result, in that order.
            float t = Time.time;
            float pitch = 0f;
            float ears = 0f;
            if (Doing(PigGesture.ChinUp)) pitch = 26f;
            else if (Doing(PigGesture.HeadDown)) { pitch = -16f; ears = 0.9f; }
            else if (Doing(PigGesture.LookUp)) pitch = 15f;

            if (Doing(PigGesture.Sniff))
            {
                // Min caps the pitch, so a ChinUp of 26 becomes -6 while sniffing.
                pitch = Mathf.Min(pitch, -6f); // lower the head to get a sniff in
                animator.Sniff(PopDuration);
            }
            if (Doing(PigGesture.Groom) && !animator.HasClip("Groom"))
            {
                // Used only without a Groom clip: pitch swings between -31 and -17 at 3 Hz, and
                // yaw sways 14 degrees at 1.4 Hz.
                pitch = -24f + Mathf.Sin(t * Mathf.PI * 2f * 3f) * 7f;
                animator.HeadYaw += Mathf.Sin(t * Mathf.PI * 2f * 1.4f) * 14f;
            }
            bool chatter = Doing(PigGesture.Chatter);
            animator.HeadPitch = HeadPitchOverride ?? pitch;
            animator.EarsBack = Mathf.Max(ears, chatter ? 0.5f : 0f);
            animator.Chattering = chatter;
            animator.HipSway = Doing(PigGesture.RumbleStrut) ? 1f : 0f;
        }

        private void ApplyReactions(float dt)
        {
            // Offsets start from identity each frame, so effects never accumulate between frames;
            // rotations compose by multiplication.
            var pos = Vector3.zero;
            var rot = Quaternion.identity;
            var scale = Vector3.one * _baseScale;
            // Speed 0.6 gives 0.5. The placeholder's bob and tilt grow with this share, and its
            // breathing fades out toward a full run.
            float runShare = Mathf.Clamp01(Speed / 1.2f);

            if (_animator == null)
            {
                _walkPhase += Speed * dt * 44.879894f;
                // Abs of sine gives two bounces per phase cycle.
                pos.y += Mathf.Abs(Mathf.Sin(_walkPhase)) * 0.012f * runShare * _baseScale;
                rot *= Quaternion.Euler(Mathf.Sin(_walkPhase) * 3f * runShare, 0f, 0f);
                float breath = Mathf.Sin(Time.time * 2.4f + GetInstanceID()) * 0.025f * (1f - runShare);
                scale.y *= 1f + breath;
                scale.x *= 1f - breath * 0.4f;
            }
            else
            {
                // The rigged model gets an extra bob only above Speed 2: ten bumps per second.
                if (Speed > 2f)
                {
                    _walkPhase += dt * Mathf.PI * 2f * 5f;
                    pos.y += Mathf.Abs(Mathf.Sin(_walkPhase)) * 0.008f * _baseScale;
                }
            }

            if (_hopTimer >= 0f)
            {
                _hopTimer += dt;
                float p = _hopTimer / HopDuration;
                // 4p(1-p) is a parabola peaking at p = 0.5 with HopHeight times _baseScale (0.09
                // at scale 1), while the pig pitches back 12 degrees and turns 20.
                pos.y += HopHeight * _baseScale * 4 * p * (1 - p);
                rot *= Quaternion.Euler(-12f * Mathf.Sin(p * Mathf.PI), Mathf.Sin(p * Mathf.PI) * 20f, 0f);
                if (p >= 1f)
                {
                    _hopsLeft--;
                    // If hops remain, the next one starts at once from zero.
                    _hopTimer = _hopsLeft > 0 ? 0f : -1f;
                }
            }

            if (_shakeTimer >= 0f)
            {
                _shakeTimer += dt;
                float p = _shakeTimer / ShakeDuration;
                // Yaw wobbles at 28 rad/s with an 18-degree amplitude that shrinks linearly to
                // zero over ShakeDuration.
                rot *= Quaternion.Euler(0f, Mathf.Sin(_shakeTimer * 28f) * 18f * (1f - p), 0f);
                if (p >= 1f) _shakeTimer = -1f;
            }

            if (Purr > 0.01f)
            {
                // tiny, fast vibration on top of everything
                float t = Time.time * Mathf.PI * 2f * 24f;
                pos.y += Mathf.Sin(t) * 0.0018f * Purr * _baseScale;
                // Purr 1 squashes height by 5% and widens by 2.5% while vibrating at 24 Hz.
                scale.y *= 1f - 0.05f * Purr;
                scale.x *= 1f + 0.025f * Purr;
            }

            if (_lungeTimer >= 0f)
            {
                _lungeTimer += dt;
                // A 0.25 s jab: at its midpoint the pig is 0.06 times _baseScale forward and
                // pitched down 10 degrees.
                float p = _lungeTimer / 0.25f;
                pos.z += Mathf.Sin(Mathf.Clamp01(p) * Mathf.PI) * 0.06f * _baseScale;
                rot *= Quaternion.Euler(-10f * Mathf.Sin(Mathf.Clamp01(p) * Mathf.PI), 0f, 0f);
                if (p >= 1f) _lungeTimer = -1f;
            }

            if (_popTimer >= 0f)
            {
                _popTimer += dt;
                float p = Mathf.Clamp01(_popTimer / PopDuration);
                // Grows from zero with a slight overshoot. p = 0.5 gives about 0.81, p = 0.8 about
                // 1.035, and p = 1 gives exactly 1.
                scale *= Mathf.Sin(p * Mathf.PI * 0.5f) * (1f + 0.15f * Mathf.Sin(p * Mathf.PI));
                if (p >= 1f) _popTimer = -1f;
            }
            // reaching up: ease toward the requested lift at a quarter unit per second and stay lifted
            CurrentReachUp = Mathf.MoveTowards(CurrentReachUp, ReachUp, dt * 0.25f);
            // Unlike the other offsets, the lift is not multiplied by _baseScale. Example: ReachUp
            // 0.1 is reached after 0.4 s.
            pos.y += CurrentReachUp;

            // Overwrites the pivot every frame, so any other change to the pivot's transform is
            // lost.
            _pivot.localPosition = pos;
            _pivot.localRotation = rot;
            _pivot.localScale = scale;
        }
    }
}
