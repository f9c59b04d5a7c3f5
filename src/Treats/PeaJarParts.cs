using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using GuineaPigsAndTreats.Pigs;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace GuineaPigsAndTreats.Treats;

/// <summary>
/// The pea jar's moving parts: its lid, the loose flakes inside, holding it out to a pig, and
/// crouching its holder while a pig eats from it.
/// </summary>
internal sealed class PeaJarParts : MonoBehaviour
{
    /// <summary>Sent to the other players when the lid opens or the jar is held out.</summary>
    /// <remarks>Content: the tag, the item's ViewID, whether the lid is open, whether the jar is held out.</remarks>
    private const byte EventCode = 178;
    /// <summary>
    /// OnEvent drops any event whose first item is not this tag, so another sender using the same
    /// code with a different payload is ignored.
    /// </summary>
    private const string EventTag = "GuineaPigs.PeaJarLid";

    private Item _item;
    private Transform _visual;
    private Transform _lid;
    /// <summary>How far the lid has opened: 0 shut, 1 open.</summary>
    private float _lidT;
    /// <summary>What the lid looks like right now; done checking as soon as these match.</summary>
    private float _lidDrawn;
    private bool _open;
    /// <summary>
    /// The last lid state sent. Update keeps running the send step while either this or _sentOffer
    /// is true, so a closing note still goes out after the jar leaves the local hand.
    /// </summary>
    private bool _sentOpen;
    private float _openUntil;
    /// <summary>How far the jar has been held out as we hand it over: 0 at rest, 1 held out.</summary>
    private float _offer;
    /// <summary>How far the jar has been lowered to the pig's mouth: 0 held out, 1 in its mouth.</summary>
    private float _low;
    /// <summary>Where the jar rests in the hand, before any of this moved it.</summary>
    private Vector3 _basePos;
    private bool _sentOffer;
    /// <summary>
    /// Only OnEvent sets this. It drives the offer on machines that are not the holder.
    /// </summary>
    private bool _remoteOffer;
    private GuineaPig.JarPhase _snackPhase;
    /// <summary>
    /// A phase only counts for 12 seconds after the last SetSnackPhase, so a pig that stops
    /// reporting cannot keep the jar held out.
    /// </summary>
    private float _snackUntil;

    public Material? FlakesMaterial { get; private set; }
    public bool IsHeld => _item != null && _item.holderCharacter != null;

    /// <summary>Where the jar's mouth is, in world space.</summary>
    public Vector3 Mouth => (_visual != null ? _visual : transform).TransformPoint(MouthLocal);
    /// <summary>
    /// Shared by every jar: only one holder crouches at a time, and the last serving jar to update
    /// claims it.
    /// </summary>
    private static Character? s_crouching;
    /// <remarks>Which jar holds the crouch, so only that jar can free it.</remarks>
    private static PeaJarParts? s_crouchingFor;
    private static Mesh? s_pigFlake;

    /// <summary>
    /// Built once from shape 0 and shared; it is never destroyed.
    /// </summary>
    public static Mesh PigFlakeMesh
    {
        get
        {
            if (s_pigFlake != null) return s_pigFlake;
            var (v, n, uv, t) = FlakeShape(0);
            s_pigFlake = new Mesh { name = "PeaJar flake for a pig" };
            s_pigFlake.SetVertices(v);
            s_pigFlake.SetNormals(n);
            s_pigFlake.SetUVs(0, uv);
            s_pigFlake.SetTriangles(t, 0);
            s_pigFlake.RecalculateBounds();
            return s_pigFlake;
        }
    }

    private static bool s_listening;
    /// <summary>
    /// Listens for the other players' lid notes and patches in the holder's crouch, once.
    /// </summary>
    public static void Init()
    {
        // A second call would subscribe OnEvent again and add the crouch prefix again, so both
        // would run twice per call.
        if (s_listening) return;
        s_listening = true;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        Harmony.CreateAndPatchAll(typeof(CrouchPatch), Plugin.Id);
    }

    /// <summary>How many uses the jar has left; one that never recorded any has one.</summary>
    public static int UsesLeft(Item item)
    {
        var data = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        // A jar that never recorded its uses counts as having one left.
        return data.HasData ? data.Value : 1;
    }

    /// <summary>Held out where the pig can reach it.</summary>
    public void OpenFor(float seconds) => _openUntil = Mathf.Max(_openUntil, Time.time + seconds);

    /// <summary>Whether the pig that wanted this jar is still coming for it.</summary>
    public void SetSnackPhase(GuineaPig.JarPhase phase)
    {
        _snackPhase = phase;
        _snackUntil = Time.time + 12f;
    }

    /// <summary>
    /// Both phases stop counting once _snackUntil passes.
    /// </summary>
    private bool PigComing => _snackPhase is GuineaPig.JarPhase.Approach or GuineaPig.JarPhase.Poke
                              && Time.time < _snackUntil;

    private void Start()
    {
        _item = GetComponent<Item>();
        _visual = transform.Find("Visual") ?? transform;
        _lid = _visual.Find("Lid");
        MakeFlakes();
    }

    private void Update()
    {
        var holder = _item.holderCharacter;
        // The jar is "mine" only while it is the local character's current item. Carried
        // elsewhere, it is not.
        bool mine = holder != null && holder.IsLocal && holder.data.currentItem == _item;
        bool serving = mine && PigComing;

        // Once the jar is no longer mine, both states work out false and are sent once, then this
        // stops running.
        if (mine || _sentOpen || _sentOffer)
        {
            // The lid only opens while the jar is used, held out, or a pig is coming for it.
            bool open = (mine && (_item.isUsingPrimary || _item.isUsingSecondary || Time.time < _openUntil)) || serving;
            bool offering = (mine && ((Interaction.instance != null && Interaction.instance.currentHovered is GuineaPig) || Time.time < _openUntil)) || serving;
            if (open != _sentOpen || offering != _sentOffer)
            {
                _sentOpen = open;
                _sentOffer = offering;
                // The event goes to Others only, so the sender applies its own lid state here.
                _open = open;
                // Offline or outside a room nothing is sent, but the local state above still
                // applies.
                if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && _item.photonView != null)
                    PhotonNetwork.RaiseEvent(EventCode, new object[] { EventTag, _item.photonView.ViewID, open, offering },
                        new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
        }

        if (serving)
        {
            s_crouching = holder;
            s_crouchingFor = this;
        }
        else if (s_crouchingFor == this)
        {
            s_crouching = null;
            s_crouchingFor = null;
        }

        // The holder uses the state it just worked out; every other machine uses the last one it
        // received.
        Offer(mine ? _sentOffer : _remoteOffer, PigComing && IsHeld, mine);
        MoveLid();
    }

    private void LateUpdate()
    {
        MoveFlakes();
    }

    /// <summary>
    /// Frees the crouch so a disabled jar cannot leave its holder pressed down.
    /// </summary>
    private void OnDisable()
    {
        if (s_crouchingFor == this)
        {
            s_crouching = null;
            s_crouchingFor = null;
        }
    }

    /// <summary>The flakes' mesh is this jar's own, so it goes with the jar.</summary>
    private void OnDestroy()
    {
        if (_mesh != null) Destroy(_mesh);
    }

    private static void OnEvent(EventData data)
    {
        // Events with the wrong shape or types are dropped without touching any jar.
        if (data.Code != EventCode || data.CustomData is not object[] items || items.Length != 4) return;
        if (items[0] as string != EventTag || items[1] is not int viewID ||
            items[2] is not bool open || items[3] is not bool offering) return;
        var view = PhotonView.Find(viewID);
        // A ViewID that no longer resolves, or a view without a jar, is ignored.
        if (view != null && view.TryGetComponent(out PeaJarParts parts))
        {
            parts._open = open;
            parts._remoteOffer = offering;
        }
    }

    /// <summary>
    /// Eases the jar out to the pig and, while the pig eats, tilts it down to its mouth. The
    /// holder's machine moves the held position; every machine tilts the model.
    /// </summary>
    private void Offer(bool offering, bool low, bool local)
    {
        // At rest and not offering, neither defaultPos nor the visual is touched.
        if (!offering && _offer <= 0f) return;
        // The base position is captured only when leaving rest, so the lerp below starts from the
        // hand's own position, not one this method already moved.
        if (local && _offer <= 0f) _basePos = _item.defaultPos; // where the hand has it, before this touches it

        // Full travel takes OfferSeconds (0.35 s) out and 0.6 s down to the mouth.
        _offer = Mathf.MoveTowards(_offer, offering ? 1f : 0f, Time.deltaTime / OfferSeconds);
        _low = Mathf.MoveTowards(_low, low ? 1f : 0f, Time.deltaTime / 0.6f);
        float eased = Mathf.SmoothStep(0f, 1f, _offer);
        float toMouth = Mathf.SmoothStep(0f, 1f, _low);
        if (local)
            _item.defaultPos = Vector3.Lerp(_basePos, Vector3.Lerp(OfferPoint, SnackPoint, toMouth), eased);

        // Held out, the tilt is 65°, and 82° at the mouth. Halfway out and not lowered, it is 0.5
        // × 65 = 32.5°.
        _visual.localRotation = Quaternion.Euler(Mathf.Lerp(OfferTilt, SnackTilt, toMouth) * eased, 0f, 0f);
        // The slide runs along the tilted up axis and reaches 0.08 only when fully out and fully
        // lowered.
        _visual.localPosition = _visual.localRotation * (Vector3.up * (SnackSlide * toMouth * eased));
    }

    private void MoveLid()
    {
        if (_lid == null) return;
        float target = _open ? 1f : 0f;
        // Nothing is left to redraw once the lid has reached its target.
        if (_lidT == target && _lidDrawn == _lidT) return;

        // A full open or close takes LidSeconds, 0.8 s.
        _lidT = Mathf.MoveTowards(_lidT, target, Time.deltaTime / LidSeconds);
        _lidDrawn = _lidT;
        // The first 45% of the travel spins and the remaining 55% tips. At _lidT 0.725 the spin is
        // done and the tip is at 0.5.
        float spin = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_lidT / 0.45f));
        float tip = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_lidT - 0.45f) / 0.55f));

        // Unscrewed first, then tipped off to the side.
        Quaternion rot = Quaternion.AngleAxis(-65f * tip, Vector3.forward) * Quaternion.AngleAxis(-320f * spin, Vector3.up);
        // Lifted as it turns, with a hop in the middle of the tip, and moved out past the rim.
        Vector3 lift = Vector3.up * (0.012f * spin + 0.02f * tip + 0.03f * Mathf.Sin(tip * Mathf.PI))
                       + Vector3.right * (0.12f * tip);
        // It turns about its centre.
        _lid.localRotation = rot;
        // Subtracting rot × LidCentre turns the lid about its centre rather than the jar's origin.
        // Fully open, it sits 0.032 up and 0.12 out.
        _lid.localPosition = LidCentre - rot * LidCentre + lift;
    }

    /// <summary>The heights of the rows of flakes against the wall.</summary>
    private static readonly float[] WallRows = { -0.107f, -0.087f, 0.036f, 0.049f };
    /// <summary>
    /// With four rows of 26 plus 24 on top, there are 128 flakes in all.
    /// </summary>
    private const int PerRow = 26;
    private const int TopFlakes = 24;
    /// <summary>How far from the middle the wall flakes rest.</summary>
    private const float WallRadius = 0.088f;
    /// <summary>
    /// Top flakes are placed within InnerRadius − 0.02 = 0.0715.
    /// </summary>
    private const float InnerRadius = 0.0915f;
    // The bottom and the fill line of the flakes; the top of the fill heaps up toward the middle.
    private const float Base = -0.121f, FillTop = 0.057f, Heap = 0.006f;
    private Vector3 _lastPos, _lastVel;
    /// <summary>The pull the flakes feel: gravity less the jar's own acceleration, smoothed.</summary>
    private Vector3 _gravity;
    private Vector3 _lastSlide;
    private readonly List<Flake> _flakes = new();
    private Vector3[] _vertices = Array.Empty<Vector3>();
    private Vector3[] _normals = Array.Empty<Vector3>();
    private Mesh? _mesh;
    /// <summary>
    /// _started seeds the motion readings on the first frame. _settled lets a still jar skip
    /// rebuilding the mesh.
    /// </summary>
    private bool _started, _settled;


    /// <summary>Held out in front of the body, where a pig can reach it.</summary>
    private static readonly Vector3 OfferPoint = new(0f, 0.04f, 0.82f);
    /// <summary>Where the jar ends up for the last of it: lowered to the pig's mouth.</summary>
    private static readonly Vector3 SnackPoint = new(0f, -0.1f, 0.8f);
    /// <summary>How far the jar tips as it's held out, and how long that takes.</summary>
    private const float OfferTilt = 65f, OfferSeconds = 0.35f;
    /// <summary>How far it tips, and slides along its axis, at the pig's mouth.</summary>
    private const float SnackTilt = 82f, SnackSlide = 0.08f;
    private const float LidSeconds = 0.8f;

    /// <summary>The lid's centre, which it turns about.</summary>
    private static readonly Vector3 LidCentre = new(0f, 0.098f, 0f);

    /// <summary>The jar's mouth, local to <see cref="_visual"/>.</summary>
    private static readonly Vector3 MouthLocal = new(0f, 0.095f, 0f);

    /// <summary>One loose flake: where it rests, and how it's moving.</summary>
    private sealed class Flake
    {
        /// <summary>Which flake shape it's built on.</summary>
        public int Shape;
        /// <summary>Where it rests, in the visual's local space.</summary>
        public Vector3 Rest;
        public Quaternion RestRotation;
        public float Scale;
        /// <summary>Against the wall rather than on top of the fill.</summary>
        public bool OnWall;
        /// <summary>0 at the bottom, 1 at the fill line.</summary>
        public float Height01;
        /// <summary>
        /// Offset is measured from Rest, in the visual's local space.
        /// </summary>
        public Vector3 Offset, Velocity;
        /// <summary>How far it's allowed to get from where it rests.</summary>
        public float Reach;
        /// <summary>How hard it's pulled back toward where it's heading.</summary>
        public float Stiffness;
        /// <summary>
        /// Spin is in degrees about the flake's own up axis, kept within ±40.
        /// </summary>
        public float Spin, SpinVelocity;
    }

    private void MakeFlakes()
    {
        var mr = _item.mainRenderer as MeshRenderer;
        Material? flakesMaterial = null;
        if (mr != null)
            foreach (var mat in mr.sharedMaterials)
                if (mat != null && mat.name.Contains("flakes")) flakesMaterial = mat;
        // Without both renderer and material, _mesh stays null and MoveFlakes does nothing.
        if (flakesMaterial == null || mr == null)
        {
            Plugin.Log.LogWarning("Pea jar: no flakes material; no loose flakes.");
            return;
        }
        FlakesMaterial = flakesMaterial;

        // The three shapes are built once and shared by every jar.
        s_flakeShapes ??= new[] { FlakeShape(0), FlakeShape(1), FlakeShape(2) };

        // Seeded per object, so a jar's layout holds for its lifetime. It differs between jars and
        // is not the same across machines.
        var rng = new System.Random(GetInstanceID());
        float Range(float a, float b) => a + (float)rng.NextDouble() * (b - a);

        for (int row = 0; row < WallRows.Length; row++)
            for (int i = 0; i < PerRow; i++)
            {
                // Odd rows are offset half a step (360/26/2 ≈ 6.9°) so the rows interleave.
                float angle = 2f * Mathf.PI * (i + row % 2 * 0.5f) / PerRow + Range(-0.05f, 0.05f);
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var rest = outward * WallRadius + Vector3.up * (WallRows[row] + Range(-0.004f, 0.004f));
                var up = Quaternion.FromToRotation(Vector3.up, outward);
                _flakes.Add(new Flake { Shape = rng.Next(3), Rest = rest,
                    RestRotation = up * Quaternion.Euler(Range(-12f, 12f), Range(0f, 360f), Range(-12f, 12f)),
                    Scale = Range(0.011f, 0.014f), OnWall = true,
                    Height01 = Mathf.InverseLerp(Base, FillTop, rest.y),
                    Reach = Range(0.009f, 0.015f), Stiffness = Range(70f, 140f) });
            }
        for (int i = 0; i < TopFlakes; i++)
        {
            // The square root spreads flakes evenly by area rather than bunching them at the
            // centre.
            float r = Mathf.Sqrt(Range(0f, 1f)) * (InnerRadius - 0.02f);
            float a = Range(0f, 2f * Mathf.PI);
            // The heap adds 0.006 at the centre and about 0.0023 at r = 0.0715.
            var rest = new Vector3(Mathf.Cos(a) * r, FillTop + Heap * (1f - r * r / (InnerRadius * InnerRadius)) + Range(0.0015f, 0.004f),
                Mathf.Sin(a) * r);
            _flakes.Add(new Flake { Shape = rng.Next(3), Rest = rest,
                RestRotation = Quaternion.Euler(Range(-18f, 18f), Range(0f, 360f), Range(-18f, 18f)),
                Scale = Range(0.011f, 0.015f),
                Height01 = 1f, Reach = Range(0.016f, 0.026f), Stiffness = Range(70f, 140f) });
        }

        // One mesh for all of them, rebuilt as they move: one draw call instead of one per flake.
        // Each shape's triangles are shifted to where its vertices land.
        var uvs = new List<Vector2>();
        var triangles = new List<int>();
        int n = 0;
        foreach (var flake in _flakes)
        {
            var model = s_flakeShapes[flake.Shape];
            // Each flake's indices are shifted by the vertices before it. PlaceFlakes must write
            // vertices in this same order.
            foreach (int t in model.Tris) triangles.Add(n + t);
            uvs.AddRange(model.Uvs);
            n += model.Verts.Length;
        }
        _vertices = new Vector3[n];
        _normals = new Vector3[n];
        _mesh = new Mesh { name = "PeaJar flakes" };
        // Marked dynamic because its vertices are rewritten as the flakes move.
        _mesh.MarkDynamic();
        PlaceFlakes();
        _mesh.SetVertices(_vertices);
        _mesh.SetNormals(_normals);
        _mesh.SetUVs(0, uvs);
        _mesh.SetTriangles(triangles, 0);
        // Fixed bounds, a 0.3 cube about the visual's origin, so moving vertices need no
        // recalculation.
        _mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 0.3f);

        // Under the visual and on the model's layer, so it moves and draws with the jar,
        // in the model's own flakes material.
        var go = new GameObject("Flakes") { layer = mr.gameObject.layer };
        go.transform.SetParent(_visual, false);
        go.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = flakesMaterial;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
    }

    private void MoveFlakes()
    {
        if (_mesh == null) return;
        // How hard the jar's being moved, read from the visual's own motion.
        var dt = Mathf.Max(Time.deltaTime, 1e-4f);
        var pos = _visual.position;
        // The first frame starts from the current position and plain gravity, so there is no false
        // jolt.
        if (!_started)
        {
            _started = true;
            _lastPos = pos;
            _gravity = Physics.gravity;
        }
        var vel = (pos - _lastPos) / dt;
        // Capped at 60 so one jumpy frame cannot fling everything.
        var accel = Vector3.ClampMagnitude((vel - _lastVel) / dt, 60f);
        _lastPos = pos;
        _lastVel = vel;
        // Smoothed over about 0.06 s. At 60 fps each frame moves about 24% toward the new pull.
        _gravity = Vector3.Lerp(_gravity, Physics.gravity - accel, 1f - Mathf.Exp(-dt / 0.06f));
        var tilt = _visual.InverseTransformDirection(_gravity);
        // Where the pull is, read sideways in the jar's own frame.
        var slide = new Vector3(tilt.x, 0f, tilt.z) / Mathf.Max(tilt.magnitude, 1f);
        // Jolts under 4 do not knock; the excess is capped at 40.
        float kick = Mathf.Clamp(accel.magnitude - 4f, 0f, 40f);
        // A settled, unjolted jar whose pull barely changed skips the whole step.
        if (_settled && kick <= 0f && (slide - _lastSlide).sqrMagnitude < 1e-6f) return;
        _lastSlide = slide;

        float moving = 0f;
        foreach (var flake in _flakes)
        {
            // Wall flakes get 30% of their reach at the bottom, rising to 100% at the fill line.
            float reach = flake.OnWall ? flake.Reach * (0.3f + 0.7f * flake.Height01) : flake.Reach;
            // A slide of 0.4 already asks for the full reach.
            var want = Vector3.ClampMagnitude(slide * (reach / 0.4f), reach);
            var outward = new Vector3(flake.Rest.x, 0f, flake.Rest.z).normalized;
            if (flake.OnWall)
            {
                // Wall flakes only slide along the wall.
                want -= outward * Vector3.Dot(want, outward);
            }
            // The higher flakes ride up toward the side the pull leans to.
            float lift = Vector3.Dot(outward, slide) * 0.04f * flake.Height01 * flake.Height01;
            want.y = Mathf.Clamp(lift, -0.003f, 0.012f);

            // A hard knock scatters them in random directions and sets them spinning.
            if (kick > 0f)
            {
                var knock = UnityEngine.Random.insideUnitSphere * (kick * 0.7f) * dt;
                if (flake.OnWall) knock -= outward * Vector3.Dot(knock, outward);
                flake.Velocity += knock;
                flake.SpinVelocity += UnityEngine.Random.Range(-1f, 1f) * kick * 2400f * dt;
            }
            // A damped spring toward want: Stiffness pulls and 9 damps.
            flake.Velocity += ((want - flake.Offset) * flake.Stiffness - flake.Velocity * 9f) * dt;
            flake.Offset += flake.Velocity * dt;
            // Knocks may overshoot, but never past 1.8 times the reach.
            if (flake.Offset.magnitude > reach * 1.8f) flake.Offset = Vector3.ClampMagnitude(flake.Offset, reach * 1.8f);
            flake.Offset.y = Mathf.Clamp(flake.Offset.y, -0.004f, 0.014f);

            // A spring back toward its resting spin.
            flake.SpinVelocity -= (flake.Spin * 40f + flake.SpinVelocity * 6f) * dt;
            flake.Spin = Mathf.Clamp(flake.Spin + flake.SpinVelocity * dt, -40f, 40f);
            // The largest of speed, distance still to go, and spin speed, scaled so the threshold
            // below applies to all three.
            moving = Mathf.Max(moving, flake.Velocity.sqrMagnitude, (want - flake.Offset).sqrMagnitude * 1e2f, flake.SpinVelocity * flake.SpinVelocity * 1e-6f);
        }
        _settled = moving < 1e-7f;

        PlaceFlakes();
        _mesh.SetVertices(_vertices);
        _mesh.SetNormals(_normals);
    }

    private void PlaceFlakes()
    {
        // Wall flakes stay on the wall; top flakes stay inside the rim.
        int n = 0;
        // Top flakes are held within 0.0755 of the axis, a little past the 0.0715 they are placed
        // within.
        const float topRadius = 0.0755f;
        foreach (var flake in _flakes)
        {
            var position = flake.Rest + flake.Offset;
            if (flake.OnWall)
            {
                var outward = new Vector3(position.x, 0f, position.z).normalized;
                // Pushes the flake back onto the wall radius after its offset.
                position = new Vector3(outward.x * WallRadius, position.y, outward.z * WallRadius);
            }
            else
            {
                var flat = new Vector2(position.x, position.z);
                if (flat.magnitude > topRadius)
                {
                    flat = flat.normalized * topRadius;
                    position = new Vector3(flat.x, position.y, flat.y);
                }
            }
            // The way it's moving tips it over.
            var velocity = new Vector3(flake.Velocity.z, 0f, -flake.Velocity.x) * 300f;
            var tilt = Quaternion.Euler(Vector3.ClampMagnitude(velocity, 28f));
            var rotation = tilt * flake.RestRotation * Quaternion.Euler(0f, flake.Spin, 0f);

            var model = s_flakeShapes[flake.Shape];
            for (int i = 0; i < model.Verts.Length; i++)
            {
                // The running n keeps each flake on the index range MakeFlakes gave its triangles.
                _vertices[n + i] = position + rotation * (model.Verts[i] * flake.Scale);
                _normals[n + i] = rotation * model.Normals[i];
            }
            n += model.Verts.Length;
        }
    }

    // A flake: a flat nine-sided disc, its corners pushed in and out by the seed.
    private static (Vector3[], Vector3[], Vector2[], int[]) FlakeShape(int seed)
    {
        // A fixed seed per shape, so every run and every machine builds the same three shapes.
        var rng = new System.Random(seed * 7919 + 13);
        float Range(float a, float b) => a + (float)rng.NextDouble() * (b - a);
        // Every vertex samples near this one spot of the flakes texture.
        var uvAt = new Vector2(Range(.25f, .75f), Range(.6f, .8f));
        var v = new List<Vector3>();
        var nor = new List<Vector3>();
        var uv = new List<Vector2>();
        var tr = new List<int>();
        // How far out each corner sits.
        float[] corner = new float[9];
        for (int i = 0; i < 9; i++) corner[i] = Range(0.82f, 1.1f);
        foreach (bool upFace in new[] { true, false })
        {
            int hub = v.Count;
            float level = upFace ? 0.1f : -0.1f;
            // The hub sits 0.12 below its face's rim, so each face is cupped: the up face dips to
            // −0.02, the down face to −0.22.
            v.Add(new Vector3(0, level - 0.12f, 0));
            nor.Add(upFace ? Vector3.up : Vector3.down);
            uv.Add(uvAt);
            for (int i = 0; i < 9; i++)
            {
                float a = 2f * Mathf.PI * i / 9f;
                v.Add(new Vector3(Mathf.Cos(a) * corner[i], level, Mathf.Sin(a) * corner[i]));
                nor.Add(upFace ? Vector3.up : Vector3.down);
                uv.Add(uvAt + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (0.022f * corner[i]));
            }
            for (int i = 0; i < 9; i++)
            {
                int c = hub + 1 + i, d = hub + 1 + (i + 1) % 9;
                // The down face's winding is reversed so it faces downward.
                tr.AddRange(upFace ? new[] { hub, d, c } : new[] { hub, c, d });
            }
        }
        return (v.ToArray(), nor.ToArray(), uv.ToArray(), tr.ToArray());
    }

    private static (Vector3[] Verts, Vector3[] Normals, Vector2[] Uvs, int[] Tris)[]? s_flakeShapes;

    [HarmonyPatch(typeof(CharacterMovement), "SetMovementState")]
    private static class CrouchPatch
    {
        // Presses crouch for the jar's holder while a pig eats from it, as long as they're on the ground.
        [HarmonyPrefix]
        private static void Prefix(CharacterMovement __instance)
        {
            // Clears a holder whose jar has already let go.
            if (s_crouchingFor == null) s_crouching = null;
            var holder = s_crouching;
            // Only the holder's own movement is pressed, and only while grounded.
            if (holder != null && holder.refs.movement == __instance && holder.data.isGrounded)
                holder.input.crouchIsPressed = true;
        }
    }
}
