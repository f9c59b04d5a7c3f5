/*
 * Simulates a guinea pig companion that belongs to one player's Photon view. On the owning client,
 * Update runs SimulateAsOwner, which picks an activity in ChooseActivity (petting, campfire,
 * following, begging, stepping aside, cuddling, investigating, wandering or resting) and then
 * moves the pig across the ground with raycasts. Every other client only eases toward the
 * position, yaw, state and trust that OnPhotonSerializeView streams from the owner. Hopping out of
 * the backpack is a short parabolic arc that blocks all other behaviour until it lands, and riding
 * on the backpack is posed in LateUpdate on every client. Reactions, gestures and petting travel
 * as RPCs so each client plays the same sounds and animations, while trust is raised only on the
 * owner and stored through PigSummoner.
 */
using System;
using System.Collections.Generic;
using GuineaPigsAndTreats.Audio;
using GuineaPigsAndTreats.Food;
using GuineaPigsAndTreats.Riding;
using GuineaPigsAndTreats.UI;
using GuineaPigsAndTreats.Visuals;
using PEAKLib.Items.ItemAcceptor;
using Photon.Pun;
using UnityEngine;

namespace GuineaPigsAndTreats.Pigs;

/// <summary>
/// A networked guinea pig companion. Instantiated as the networked prefab with the species id and size as instantiation data.
/// The owner drives the pig; everyone else interpolates what it sends.
/// </summary>
[DefaultExecutionOrder(31000)]
internal sealed class GuineaPig : MonoBehaviourPun, IPunObservable, IPunInstantiateMagicCallback, IInteractible, IItemAcceptor
{
    /// <summary>
    /// Registry of every enabled pig, maintained by OnEnable and OnDisable; ChooseActivity scans it
    /// so two pigs standing on the same spot can separate.
    /// </summary>
    public static readonly List<GuineaPig> All = new();

    /// <summary>
    /// Layers treated as ground, both by the downward raycasts in TryGround and by the
    /// line-of-sight check in IsSeenByOwner, so terrain between the camera and the pig hides it.
    /// </summary>
    private static readonly int GroundMask = LayerMask.GetMask("Terrain", "Map", "Default");

    // Behaviour constants.
    private const float WalkSpeed = 1.0f;
    /// <summary>
    /// Metres per second before Def.SpeedMultiplier is applied; MoveSpeed can push a running pig
    /// above this, up to MaxCatchUpSpeed, so it keeps pace with a fast-moving owner.
    /// </summary>
    private const float RunSpeed = 3.2f;
    // Beyond this distance from its owner a following pig runs.
    private const float RunDistance = 7f;
    // If the pig is out of sight and more than this far from its owner it gives up trying: it teleports to the owner's
    // side so it never vanishes off the edge of the world.
    private const float TeleportDistance = 25f;
    // Up or down a cliff: beyond this height it moves on and turns up at its owner's side.
    private const float TeleportHeight = 7f;
    // Beyond this it is gone and no longer waits to be out of sight.
    private const float ForceTeleportDistance = 45f;
    // Cap on the catch-up speed.
    private const float MaxCatchUpSpeed = 9f;
    // Stuck against a wall this long - off camera - it gives up and comes to its owner instead.
    private const float StuckGiveUpSeconds = 2.5f;
    /// <summary>
    /// MoveTowards rejects a step when the ground found ahead is more than this many metres above
    /// or below the pig's current height.
    /// </summary>
    private const float MaxStepHeight = 0.45f;
    /// <summary>
    /// Lowest ground-normal y allowed for walking or landing; any steeper surface counts as
    /// blocked.
    /// </summary>
    private const float MinGroundNormalY = 0.55f;
    private const float PigSpacing = 0.45f;
    /// <summary>
    /// Seconds after the last petting signal during which IsBeingPetted stays true, so petting has
    /// to be refreshed faster than this. The same value is also used as the StepAside duration when
    /// the pig moves out of its owner's personal space.
    /// </summary>
    private const float PettingSignalTimeout = 1.5f;

    /// <summary>
    /// Sent over the network as a byte through RPC_React, so the order of these members is shared
    /// by every client.
    /// </summary>
    internal enum Reaction : byte { Petted, Ate, Refused, HopOut, Nipped, HadEnough, AteFavourite }

    /// <summary>
    /// Defaults to Gerda until Initialize reads the species byte from the instantiation data.
    /// </summary>
    public PigDefinition Def { get; private set; } = PigDefinitions.Gerda;
    /// <summary>
    /// Set by the owner's simulation; on other clients it is overwritten by every stream update
    /// received.
    /// </summary>
    public PigState State { get; private set; }
    public PigVisual Visual => _visual;

    private PigVisual _visual;
    private PigAudio _audio;

    /// <summary>
    /// Keeps Initialize from running twice, since both OnPhotonInstantiate and Start call it. It
    /// also keeps Update, LateUpdate and the RPC handlers idle until the visual and audio exist.
    /// </summary>
    private bool _initialized;
    private float _size = 1f;

    // Owner simulation.
    private PigActivity _activity;
    /// <summary>
    /// Time.time after which ChooseActivity may replace the current activity with a timed choice;
    /// petting, the campfire, following, begging and stepping aside are checked before this timer
    /// and ignore it.
    /// </summary>
    private float _activityUntil;
    private Vector3 _target;
    /// <summary>
    /// Seconds of consecutive failed steps in MoveTowards; it is reset on any successful step and
    /// by StartActivity.
    /// </summary>
    private float _stuckTime;
    /// <summary>
    /// Negative while not hopping. Zero or more means an arc out of the backpack is in flight, and
    /// SimulateAsOwner does nothing except advance it.
    /// </summary>
    private float _hopTime = -1f;
    private float _hopDuration;
    private Vector3 _hopFrom, _hopTo;
    /// <summary>
    /// _yaw is the heading actually applied and synced; _lookYaw is only the goal that LookAround
    /// turns toward while the pig is idle.
    /// </summary>
    private float _yaw, _lookYaw;
    /// <summary>
    /// Seconds spent resting. StartActivity keeps it counting when a rest follows a rest, so
    /// back-to-back rests add up toward lying down.
    /// </summary>
    private float _restTime;
    private float _lyingTime;
    /// <summary>
    /// True once the single chance to fall asleep during the current lie-down has been drawn.
    /// </summary>
    private bool _sleepRolled;
    /// <summary>
    /// End of the current nap. While the pig is lying or sleeping before this time, ChooseActivity
    /// extends the activity instead of picking a new one.
    /// </summary>
    private float _napUntil;

    // Getting up takes a moment before it starts moving.
    private float _standUpUntil;
    /// <summary>
    /// Seconds the owner has been settled, shared by UpdateHopOut while in the backpack and by
    /// UpdateCampfire on the ground. It is zeroed when climbing puts the pig in the backpack and
    /// again after hopping out.
    /// </summary>
    private float _settledTime;
    /// <summary>
    /// Starts well in the past so IsBeingPetted is false until the first signal; setting it back to
    /// -10 ends petting at once.
    /// </summary>
    private float _lastPettingSignal = -10f;

    /// <summary>
    /// The fire whose spot the pig is heading for or resting at; while it is set, Rest lies down
    /// sooner and faces the fire.
    /// </summary>
    private Campfire _campfire;
    private Vector3 _campfireSpot;

    // Networked state.
    private Character _ownerCharacter;
    /// <summary>
    /// Where the current petter stands, taken from the local character or from the RPC sender; used
    /// as a look target and as the point to turn toward.
    /// </summary>
    private Vector3 _petterPosition;
    /// <summary>
    /// The last position and yaw streamed from the owner, which FollowNetworkState eases toward.
    /// </summary>
    private Vector3 _netPosition;
    private float _netYaw;
    /// <summary>
    /// Position at the end of the previous frame, used by Update to derive gait speed. Methods that
    /// teleport the pig reset it so the jump does not read as a burst of speed.
    /// </summary>
    private Vector3 _lastPosition;
    private Vector3 _sniffTarget;
    /// <summary>
    /// The most recently investigated item or luggage, which TryStartInvestigating skips so the pig
    /// does not sniff the same thing twice in a row.
    /// </summary>
    private UnityEngine.Object _lastSniffed;
    private float _nextSniffTrip;
    private float _nextCuddle;
    /// <summary>
    /// Whether an Investigate or Cuddle trip has reached its spot; after that the pig stands and
    /// faces its subject until the activity times out.
    /// </summary>
    private bool _arrived;
    /// <summary>
    /// Set by SocialWalk when it moved the pig and cleared every frame in SimulateAsOwner, so a
    /// social pig that was not walked this frame drops to Idle.
    /// </summary>
    private bool _socialMoved;
    /// <summary>
    /// Kept between 0 and 1; on remote clients it holds the owner's streamed value, quantised to
    /// 256 steps.
    /// </summary>
    private float _trust;
    private float _nextChirp, _nextBegCheck, _nextBeg;
    /// <summary>
    /// Cached result of FoodHeldNearby, refreshed every half second; any verdict at or below
    /// Favourite counts as food the pig wants.
    /// </summary>
    private FoodVerdict _foodNearby = FoodVerdict.NotFood;
    /// <summary>
    /// The character holding the wanted food, or null; set together with _foodNearby.
    /// </summary>
    private Character _foodHolder;

    // The longer they go without one, the more pushy the next beg is.
    private int _begStreak;
    /// <summary>
    /// Trust added for each accepted food and for each favourite treat; four treats take trust from
    /// 0 to 0.8, passing levels 1 and 2 at 0.3 and 0.6.
    /// </summary>
    private const float TrustPerFood = 0.08f;
    private const float TrustPerTreat = 0.2f;

    public bool CanBePetted => _initialized && State != PigState.InBackpack;
    /// <summary>
    /// Species that do not learn trust always report full trust.
    /// </summary>
    public float Trust => Def.LearnsTrust ? _trust : 1f;

    // The horizontal distance to the owner's feet.
    internal float OwnerDistance { get; private set; }

    /// <summary>Is a player actually in its fur right now?</summary>
    public bool IsBeingPetted => Time.time - _lastPettingSignal < PettingSignalTimeout;

    /// <summary>
    /// Photon calls this on each client when the networked object is created.
    /// </summary>
    public void OnPhotonInstantiate(PhotonMessageInfo info)
    {
        Initialize();
        // Only react to pigs that appear while playing, not to the ones restored from a room someone joined already running.
        if (PhotonNetwork.Time - info.SentServerTime < 5.0)
            _audio.Play(PigSound.Greet, 0.9f, 0.4f);
    }

    /// <summary>
    /// Covers objects that reach Start before the Photon callback has run; whichever call comes
    /// second returns at once.
    /// </summary>
    private void Start() => Initialize();

    private void Initialize()
    {
        if (_initialized) return;
        _initialized = true;

        // Instantiation data holds the species id byte at index 0 and the size float at index 1.
        // Missing or mistyped entries fall back to Gerda and size 1, and a size is clamped to 0.8
        // to 2, so a size of 3 becomes 2.
        object[] data = photonView.InstantiationData;
        byte key = data is { Length: >= 1 } && data[0] is byte b ? b : PigDefinitions.Gerda.Id;
        float size = data is { Length: > 1 } && data[1] is float f ? Mathf.Clamp(f, 0.8f, 2f) : 1f;

        // An id with no definition also falls back to Gerda.
        Def = PigDefinitions.Get(key) ?? PigDefinitions.Gerda;
        _size = size;
        name = $"GuineaPig_{Def.Key}_{photonView.ViewID}";

        // The body is built on a child object, sized by the species and the spawn size.
        GameObject visualObject = new("Visual");
        visualObject.transform.SetParent(transform, false);
        _visual = visualObject.AddComponent<PigVisual>();
        _visual.Build(Def, size);

        // The pig's interaction collider scales with the creature.
        if (TryGetComponent(out CapsuleCollider capsule))
        {
            // Scales the prefab's collider exactly once, since Initialize runs once; for example,
            // species scale 1.2 at size 1.5 multiplies radius, height and centre by 1.8.
            float k = Def.Scale * size;
            capsule.radius *= k;
            capsule.height *= k; // across & along the body
            capsule.center *= k;
        }

        _audio = gameObject.AddComponent<PigAudio>();
        _audio.Setup(Def);

        _yaw = transform.eulerAngles.y;
        _lookYaw = _yaw;
        _netPosition = transform.position;
        _netYaw = _yaw;
        _lastPosition = transform.position;

        // Starts in a short rest of 1 to 2.5 seconds before ChooseActivity decides anything. The
        // first chirp comes after 4 to 10 seconds and the first cuddle chance after 4 to 8
        // minutes.
        StartActivity(PigActivity.Rest, UnityEngine.Random.Range(1f, StuckGiveUpSeconds));
        _nextChirp = Time.time + UnityEngine.Random.Range(4f, 10f);
        _nextCuddle = Time.time + UnityEngine.Random.Range(240f, 480f);

        // Trust is learned by whoever owns the pig, and travels to the others in the sync below.
        if (photonView.IsMine) _trust = PigSummoner.TrustOf(Def);

        Plugin.Verbose($"{name} spawned (owner: {photonView.Owner?.NickName}, mine: {photonView.IsMine})");
    }

    /// <summary>
    /// Membership of All follows the enabled state, so a disabled or destroyed pig drops out of the
    /// list.
    /// </summary>
    private void OnEnable() => All.Add(this);
    private void OnDisable() => All.Remove(this);

    private void Update()
    {
        if (!_initialized) return;

        // Only the owning client simulates behaviour; the others replay the stream.
        if (photonView.IsMine) SimulateAsOwner(Time.deltaTime);
        else
        {
            Photon.Realtime.Player owner = photonView.Owner;
            // Its owner has left: the pig goes with them.
            if (owner == null || owner.IsInactive) { Destroy(gameObject); return; }
            FollowNetworkState(Time.deltaTime);
        }

        // Gait from actual motion, so it matches remote pigs too.
        Vector3 moved = transform.position - _lastPosition;
        // Only horizontal motion counts, capped at 6 m/s; for example, 0.05 m in a 0.016 second
        // frame gives about 3.1 m/s.
        moved.y = 0f;
        _visual.Speed = Time.deltaTime > 0f ? Mathf.Min(moved.magnitude / Time.deltaTime, 6f) : 0f;
        _lastPosition = transform.position;

        // The visual state is pushed every frame from State, which on remote clients comes from
        // the stream.
        _visual.State = State;
        _visual.LookTarget = IsBeingPetted ? _petterPosition : null;

        // The purr outlives the petting signal timeout, so clear it locally too.
        if (!IsBeingPetted && _audio.PurrLevel > 0f) SetPurr(0f);

        UpdateVoice();

        // The begging pose shows only while the pig stands idle with wanted food nearby.
        _visual.Begging = State == PigState.Idle && _foodNearby <= FoodVerdict.Favourite;
    }

    // Begging while food is held nearby, otherwise the odd chirp.
    private void UpdateVoice()
    {
        // A sleeping pig neither begs nor chirps, and it forgets any food it had noticed.
        if (State == PigState.Sleeping) { _foodNearby = FoodVerdict.NotFood; return; }

        float now = Time.time;
        // The food scan runs at most twice a second rather than every frame.
        if (now >= _nextBegCheck)
        {
            _nextBegCheck = now + 0.5f;
            // A pig tucked in its owner's backpack has no business with whatever it is carrying.
            _foodNearby = State == PigState.InBackpack ? FoodVerdict.NotFood : FoodHeldNearby(out _foodHolder);
        }

        if (_foodNearby <= FoodVerdict.Favourite)
        {
            // Waits for the beg timer and for any sound already playing to finish.
            if (now >= _nextBeg && !_audio.IsTalking)
            {
                _audio.Play(PigSound.Wheek, 0.9f);
                // More urgent for a favourite; and the longer it goes without one, the longer it waits before the next beg.
                float interval = _foodNearby == FoodVerdict.Favourite ? UnityEngine.Random.Range(2.5f, 5f) : UnityEngine.Random.Range(4f, 8f);
                // Each beg in a row stretches the next gap: with a streak of 2, a 6 second draw
                // becomes 6 × 2.2 = 13.2 seconds. The streak stops adding after 8, which gives a
                // factor of 5.8.
                _nextBeg = now + interval * (1f + 0.6f * Mathf.Min(_begStreak, 8));
                _begStreak++;
            }
        }
        else
        {
            // No wanted food in reach resets the streak, so the next beg starts at the plain
            // interval.
            _begStreak = 0;
            if (now >= _nextChirp)
            {
                if (!IsBeingPetted && !_audio.IsTalking)
                    _audio.Play(PigSound.Chirp, 0.6f);
                // Curiosity shortens the gap: the 15 to 35 second draw is multiplied by 0.8 at
                // curiosity 1 and by 1.4 at curiosity 0.
                _nextChirp = now + UnityEngine.Random.Range(15f, 35f) * Mathf.Lerp(1.4f, 0.8f, Def.Curiosity);
            }
        }
    }

    /// <summary>
    /// Scans every living character holding an item within 3.5 m of the pig (12.25 is 3.5 squared).
    /// A favourite ends the search at once; otherwise the first wanted, non-favourite item found is
    /// kept and later ones do not replace it. Returns NotFood with a null holder when nothing
    /// qualifies.
    /// </summary>
    private FoodVerdict FoodHeldNearby(out Character holder)
    {
        holder = null;
        FoodVerdict top = FoodVerdict.NotFood;
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || character.data.dead) continue;
            Item item = character.data.currentItem;
            if (item == null || (character.Center - transform.position).sqrMagnitude > 12.25f) continue;

            FoodVerdict verdict = FoodRules.Evaluate(item);
            if (verdict == FoodVerdict.Favourite) { holder = character; return verdict; }
            if (verdict < FoodVerdict.Favourite && top >= FoodVerdict.Favourite) { top = verdict; holder = character; }
        }
        return top;
    }

    /// <summary>
    /// Poses the pig on its owner's backpack on every client; when the pig is out in the world,
    /// this only clears any riding pose and shows the body.
    /// </summary>
    private void LateUpdate()
    {
        if (!_initialized) return;

        // Out in the world: not riding.
        if (State != PigState.InBackpack)
        {
            _visual.ClearRiding();
            _visual.SetShown(true);
            return;
        }

        // The owner's own pig rides on their back: seen from the first-person camera it would fill the whole view.
        bool firstPerson = photonView.IsMine && !MainCameraMovement.IsSpectating && !RearView.Active;
        Character owner = OwnerCharacter();
        // Riding scale relative to a size of 1.3: a pig spawned at 1.3 rides at scale 1, and one
        // spawned at 0.8 rides at about 0.62.
        float riding = _size / 1.3f;
        // Hides the pig when the local player would see it in first person, when the owner's
        // character is missing or dead, or when no seat can be found on the owner.
        if (firstPerson || owner == null || owner.data.dead || !BackpackSeat.TryGet(owner, riding, out BackpackSeat seat))
        {
            _visual.SetShown(false);
            return;
        }

        _visual.SetShown(true);
        // Pigs with even and odd species ids lean and sit toward opposite sides, so two pigs of
        // different parity do not overlap on one backpack.
        float sign = Def.Id % 2 == 0 ? 1f : -1f;
        Vector3 lean = (seat.Up * 0.6f + seat.Back * 0.8f).normalized;
        lean = (lean + seat.Side * (sign * 0.18f)).normalized;
        // Faces along the lean with the seat's back as up, so the body lies against the pack.
        Quaternion riderRotation = Quaternion.LookRotation(lean, seat.Back);
        Vector3 riderPosition = seat.Top + seat.Up * (0.02f * riding) + seat.Side * (sign * 0.1f * riding) + seat.Back * (0.02f * riding);
        _visual.SetRidingPose(riderPosition, riderRotation, 0.62f);

        // Requests the basket for this seat every frame the pig is riding.
        CarrierBaskets.Request(owner, seat, riding);
    }

    /// <summary>
    /// Returns the local character for an owned pig. For a remote pig it caches the owner's
    /// character and looks it up again only when the cache is null, has lost its view or now
    /// belongs to another player.
    /// </summary>
    private Character OwnerCharacter()
    {
        if (photonView.IsMine) return Character.localCharacter;
        if (_ownerCharacter == null || _ownerCharacter.photonView == null || _ownerCharacter.photonView.Owner != photonView.Owner)
            _ownerCharacter = photonView.Owner != null ? PlayerHandler.GetPlayerCharacter(photonView.Owner) : null;
        return _ownerCharacter;
    }

    // --- Behaviour (owner only) ----------------------------------------------------------------

    private void SimulateAsOwner(float dt)
    {
        // The order below matters. A dead or missing owner puts the pig in the backpack, and an
        // active hop finishes before anything else. A pig in the backpack sits at the owner's
        // centre and only waits to hop out, and a climbing owner pulls it back in before any
        // ground behaviour runs.
        Character owner = Character.localCharacter;
        if (owner == null || owner.data.dead) { State = PigState.InBackpack; return; }

        // Mid-flight: nothing else runs until it has landed.
        if (_hopTime >= 0f) { UpdateHopArc(owner, dt); return; }

        if (State == PigState.InBackpack) { transform.position = owner.Center; UpdateHopOut(owner, dt); return; }

        // Petting takes precedence, so a pig being petted stays out even while its owner climbs.
        if (OwnerIsBusyClimbing(owner) && !IsBeingPetted)
        {
            State = PigState.InBackpack;
            _settledTime = 0f;
            _campfire = null;
            return;
        }

        // An airborne owner is measured from their centre instead of their last ground point.
        Vector3 ownerFeet = owner.data.isGrounded ? owner.data.groundPos : owner.Center;
        Vector3 fromOwner = transform.position - ownerFeet;
        float vertical = Mathf.Abs(fromOwner.y);
        fromOwner.y = 0f;
        // Distance and height are measured separately, so a pig only 2 m away but 8 m below its
        // owner still counts as up or down a cliff.
        float distance = fromOwner.magnitude;

        // Too far behind, or up or down a cliff: it catches up where its owner does not see it happen.
        if ((distance > TeleportDistance || vertical > TeleportHeight) &&
            (!IsSeenByOwner() || distance > ForceTeleportDistance))
        {
            CatchUpFromBehind(owner, ownerFeet);
            return;
        }

        // Updated only on paths that reach normal behaviour; while the pig is teleporting or in
        // the backpack, the previous value stays.
        OwnerDistance = distance;

        // During a conversation, the host moves this pig through SocialWalk and SocialFace, so
        // only the idle fallback and rotation happen here.
        if (_activity == PigActivity.Social && !IsBeingPetted)
        {
            if (!_socialMoved && State is PigState.Walk or PigState.Run) State = PigState.Idle;
            _socialMoved = false;
            ApplyRotation();
            return;
        }

        ChooseActivity(owner, ownerFeet, fromOwner, distance, dt);

        // Any activity that needs the pig on its feet makes a lying or sleeping pig stand first,
        // with 1.3 seconds before it may move.
        if ((State is PigState.Lying or PigState.Sleeping) &&
            (_activity is PigActivity.Wander or PigActivity.Follow or PigActivity.StepAside or PigActivity.Investigate or PigActivity.Cuddle or PigActivity.Beg))
        {
            State = PigState.Idle;
            _standUpUntil = Time.time + 1.3f;
        }

        bool moving = false;
        switch (_activity)
        {
            // A pig petted while lying stays down; otherwise it turns toward the petter at 240
            // degrees a second.
            case PigActivity.BeingPetted:
                if (!(State is PigState.Lying or PigState.Sleeping)) FaceTowards(_petterPosition, degreesPerSecond: 240f, dt);
                break;
            case PigActivity.Rest:
                Rest(owner, dt);
                break;
            case PigActivity.Beg:
            {
                // Walks to the begging spot set by ChooseActivity, then turns to face whoever
                // holds the food.
                Vector3 toHolder = _target - transform.position;
                toHolder.y = 0f;
                if (toHolder.magnitude > 0.2f && Time.time >= _standUpUntil)
                    moving = MoveTowards(_target, 1.3f * Def.SpeedMultiplier, run: false, dt, arriveDistance: 0.15f);
                else if (_foodHolder != null) FaceTowards(_foodHolder.Center, degreesPerSecond: 240f, dt);
                break;
            }
            case PigActivity.Investigate:
            case PigActivity.Cuddle:
            {
                // Arrive uses a 0.2 m radius, wider than the 0.15 m at which MoveTowards stops, so
                // Arrive triggers before movement halts.
                if (!_arrived)
                {
                    Vector3 toSpot = _target - transform.position;
                    toSpot.y = 0f;
                    if (toSpot.magnitude < 0.2f) Arrive();
                    else if (Time.time >= _standUpUntil) moving = MoveTowards(_target, 1.0f * Def.SpeedMultiplier, run: false, dt, arriveDistance: 0.15f);
                }
                else FaceTowards(_activity == PigActivity.Cuddle ? owner.Center : _sniffTarget, 220f, dt);
                break;
            }
            default:
                // Following, wandering and stepping aside all move at MoveSpeed; only Follow
                // beyond RunDistance runs.
                if (Time.time >= _standUpUntil) moving = MoveTowards(_target, MoveSpeed(owner, distance), ShouldRun(distance), dt);
                break;
        }

        // A frame without movement returns a walking or running pig to Idle, so the gait shown
        // matches what actually happened.
        if (!moving && State is PigState.Walk or PigState.Run) State = PigState.Idle;
        ApplyRotation();
    }

    /// <summary>
    /// Chooses the activity by priority each frame: petting, then the campfire, then following,
    /// then begging, then stepping away from the owner or another pig. Only after those does the
    /// activity timer matter, and then naps, cuddles, investigating, wandering and resting take
    /// turns.
    /// </summary>
    private void ChooseActivity(Character owner, Vector3 ownerFeet, Vector3 fromOwner, float distance, float dt)
    {
        if (IsBeingPetted) { _activity = PigActivity.BeingPetted; return; }
        // When petting ends, the pig settles with a short rest of 1 to 3 seconds.
        if (_activity == PigActivity.BeingPetted) StartActivity(PigActivity.Rest, UnityEngine.Random.Range(1f, 3f));

        if (UpdateCampfire(owner, dt)) return;

        // Follow starts once the owner is further than FollowStartDistance. It continues under a
        // 30 second timer until the pig comes within FollowStopDistance plus 0.25 m, and then it
        // rests.
        if (distance > Def.FollowStartDistance && _activity != PigActivity.Follow)
        {
            StartActivity(PigActivity.Follow, 30f);
        }

        if (_activity == PigActivity.Follow)
        {
            Vector3 away = distance > 0.01f ? fromOwner / distance : RandomFlatDirection();
            // The target sits FollowStopDistance from the owner on the pig's side of them, shifted
            // sideways by SideOffset. When the pig is right on the owner's feet, a random
            // direction is used instead.
            _target = ownerFeet + away * Def.FollowStopDistance + SideOffset(away);
            if (distance <= Def.FollowStopDistance + 0.25f) StartActivity(PigActivity.Rest, UnityEngine.Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));
            return;
        }

        // Food held nearby wins over resting or wandering.
        if (_foodHolder != null && _foodNearby <= FoodVerdict.Favourite &&
            _activity is PigActivity.Rest or PigActivity.Wander or PigActivity.Beg)
        {
            // Begging aims at the holder's ground point, or at their centre while they are
            // airborne.
            Vector3 food = _foodHolder.data.isGrounded ? _foodHolder.data.groundPos : _foodHolder.Center;
            Vector3 fromFood = transform.position - food;
            fromFood.y = 0f;
            // Keep beside the food, not under its owner's feet.
            if (_activity != PigActivity.Beg) StartActivity(PigActivity.Beg, 2f);
            else _activityUntil = Time.time + 2f;
            // Further than 0.95 m from the food, the pig heads for a point 0.75 m out on its own
            // side; closer than that it holds its place.
            _target = fromFood.magnitude > 0.95f ? food + fromFood.normalized * 0.75f : transform.position;
            return;
        }
        // Once the food is gone or out of reach, begging ends in a normal rest.
        if (_activity == PigActivity.Beg) StartActivity(PigActivity.Rest, UnityEngine.Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));

        // Right next to its owner: move on instead of sitting there in the way.
        if (distance < Def.PersonalSpace * 0.7f && _activity is not PigActivity.StepAside and not PigActivity.Cuddle and not PigActivity.Beg)
        {
            // Steps out to PersonalSpace plus 0.4 m from the owner. It only triggers inside 0.7 ×
            // PersonalSpace, so the pig does not step aside again straight after moving.
            Vector3 away = distance > 0.05f ? fromOwner / distance : RandomFlatDirection();
            _target = ownerFeet + away * (Def.PersonalSpace + 0.4f);
            StartActivity(PigActivity.StepAside, PettingSignalTimeout);
            return;
        }

        // A resting pig standing on top of another one steps aside.
        foreach (GuineaPig other in All)
        {
            if (other == this || other == null) continue;
            Vector3 apart = transform.position - other.transform.position;
            apart.y = 0f;
            // Overlap means under 0.45 m horizontally. Only a resting pig that is standing moves;
            // lying or sleeping pigs stay put, and the other pig's activity is not checked.
            if (apart.sqrMagnitude < 0.45f * 0.45f && _activity == PigActivity.Rest && State is not (PigState.Lying or PigState.Sleeping))
            {
                // Moves 0.5 m straight away from the other pig, or in a random direction if the
                // two are exactly on top of each other.
                _target = transform.position + (apart.sqrMagnitude > 0.0001f ? apart.normalized : RandomFlatDirection()) * 0.5f;
                StartActivity(PigActivity.StepAside, 1f);
                return;
            }
        }

        // From here on, choices are made only once the current activity's timer has run out.
        if (Time.time < _activityUntil) return;

        // A nap keeps the pig down until _napUntil, even after the activity timer ends.
        if (State is PigState.Lying or PigState.Sleeping && Time.time < _napUntil)
        {
            _activityUntil = _napUntil;
            return;
        }

        // Now and then, with its owner standing still, it comes over for a cuddle.
        if (_activity == PigActivity.Rest && Time.time >= _nextCuddle && UnityEngine.Random.value < Def.Affection &&
            TryStartCuddle(owner, ownerFeet, fromOwner, distance)) return;

        // Most of the pause between walks is spent still - grooming, looking around, or asleep where they last sat.
        if (_activity == PigActivity.Rest && UnityEngine.Random.value < Def.Curiosity)
        {
            // When a rest ends, Curiosity is the chance of leaving it and Inquisitiveness the
            // chance of trying a sniff trip before plain wandering; any other outcome starts
            // another rest.
            if (Time.time >= _nextSniffTrip && UnityEngine.Random.value < Def.Inquisitiveness && TryStartInvestigating(ownerFeet)) return;
            _target = PickWanderPoint(ownerFeet);
            StartActivity(PigActivity.Wander, 6f);
        }
        else
        {
            StartActivity(PigActivity.Rest, UnityEngine.Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));
        }
    }

    /// <summary>
    /// Resets per-activity progress: stuck time, arrival, a new random glance up to 70 degrees
    /// either side, and the rest clock unless a rest follows a rest. It leaves lying or sleeping
    /// state alone, which the callers handle.
    /// </summary>
    private void StartActivity(PigActivity activity, float seconds)
    {
        if (activity != PigActivity.Rest || _activity != PigActivity.Rest)
            _restTime = 0f;

        _activity = activity;
        _activityUntil = Time.time + seconds;
        _stuckTime = 0f;
        _arrived = false;
        _lookYaw = _yaw + UnityEngine.Random.Range(-70f, 70f);
    }

    private bool ShouldRun(float distanceToOwner) => _activity == PigActivity.Follow && distanceToOwner > RunDistance;

    /// <summary>
    /// Walking speed is fixed, while a running pig speeds up between 7 m and 15 m from its owner
    /// toward a catch-up speed. For example, with the owner at 5 m/s, the pig 11 m away and a
    /// multiplier of 1, catch-up is max(3.2, 6.5, 3.3) = 6.5, the blend is 0.5 and the result is
    /// 4.85 m/s.
    /// </summary>
    private float MoveSpeed(Character owner, float distanceToOwner)
    {
        bool running = ShouldRun(distanceToOwner);
        float baseSpeed = (running ? RunSpeed : WalkSpeed) * Def.SpeedMultiplier;
        if (!running) return baseSpeed;

        // Running, the pig has to at least keep up with the owner: wheel carriers, springs, cannons and mine cart boosts
        // move them far faster than a guinea pig can run.
        Vector3 ownerVelocity = owner.data.avarageVelocity;
        ownerVelocity.y = 0f;
        // It only needs to keep the stand-off distance pacing the owner, not close the whole gap at once: a few steps per
        // frame looks like teleporting, and overshooting the stand-off point left it bouncing back and forth around it.
        float catchUp = Mathf.Min(Mathf.Max(baseSpeed, ownerVelocity.magnitude * 1.2f + 0.5f, distanceToOwner * 0.3f), MaxCatchUpSpeed);

        // Ease in as it turns from a brisk walk into a run, rather than jumping between the two.
        return Mathf.Lerp(baseSpeed, catchUp, Mathf.InverseLerp(RunDistance, 15f, distanceToOwner));
    }

    /// <summary>
    /// Takes one ground-following step toward the target and reports whether it tried to move. A
    /// step that finds no walkable ground leaves the pig in place but still counts as moving.
    /// </summary>
    private bool MoveTowards(Vector3 target, float speed, bool run, float dt, float arriveDistance = 0.15f)
    {
        Vector3 to = target - transform.position;
        to.y = 0f;
        float flat = to.magnitude;
        // Reaching the target ends Wander and StepAside in a rest; other activities decide for
        // themselves what arrival means.
        if (flat < arriveDistance)
        {
            if (_activity is PigActivity.Wander or PigActivity.StepAside) StartActivity(PigActivity.Rest, UnityEngine.Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));
            return false;
        }

        Vector3 dir = to / flat;
        // The step is capped at the remaining distance, so the pig does not overshoot the target.
        Vector3 step = dir * Mathf.Min(speed * dt, flat);
        Vector3 next = transform.position + step;

        // The step is taken only if a raycast finds ground under the next point that is flat
        // enough and within MaxStepHeight, and the pig is then snapped onto that ground.
        if (TryGround(next, out Vector3 groundPoint, out Vector3 groundNormal) &&
            groundNormal.y >= MinGroundNormalY &&
            Mathf.Abs(groundPoint.y - transform.position.y) <= MaxStepHeight)
        {
            transform.position = groundPoint;
            _stuckTime = 0f;
        }
        else
        {
            _stuckTime += dt;
            // Stuck: a following pig catches up with its owner out of sight (or anyway after a while); any other pig gives
            // up and rests.
            if (_stuckTime > StuckGiveUpSeconds)
            {
                Character owner = Character.localCharacter;
                if (_activity == PigActivity.Follow && owner != null)
                {
                    // A stuck follower catches up once it is out of view, or after 6.25 seconds
                    // stuck regardless of view.
                    if (!IsSeenByOwner() || _stuckTime > 6.25f) CatchUpFromBehind(owner, owner.data.isGrounded ? owner.data.groundPos : owner.Center);
                }
                else StartActivity(PigActivity.Rest, UnityEngine.Random.Range(1f, 3f));
            }
        }

        // The heading turns toward the direction of travel at up to 400 degrees a second.
        State = run ? PigState.Run : PigState.Walk;
        _yaw = Mathf.MoveTowardsAngle(_yaw, Quaternion.LookRotation(dir).eulerAngles.y, 400f * dt);
        return true;
    }

    // Got there: settle where they arrived with their attention on what put them there.
    private void Arrive()
    {
        _arrived = true;
        State = PigState.Idle;
        if (_activity == PigActivity.Investigate)
        {
            Gesture(PigGesture.Sniff, 2.6f);
            // The sniff gesture lasts 2.6 seconds, and the activity ends 3.2 seconds after arrival
            // (the RunSpeed value).
            _activityUntil = Time.time + RunSpeed;
        }
        else
        {
            // At a cuddle spot the pig looks up for 9 seconds, holds the spot for 10 and posts a
            // message to the player.
            Gesture(PigGesture.LookUp, 9f);
            _activityUntil = Time.time + 10f;
            PigSummoner.ShowMessage(Lang.ForPig(Def, "msg.wants_cuddle"));
        }
    }

    /// <summary>
    /// Starts only when the owner is nearly still (under 0.5 m/s horizontally) and within 7 m, and
    /// when a walkable spot 0.85 m from their feet toward the pig lies within 0.5 m of their
    /// height. Success pushes the next cuddle chance 6 to 12 minutes away; failure leaves
    /// _nextCuddle unchanged.
    /// </summary>
    private bool TryStartCuddle(Character owner, Vector3 ownerFeet, Vector3 fromOwner, float distance)
    {
        Vector3 velocity = owner.data.avarageVelocity;
        velocity.y = 0f;
        if (velocity.magnitude > 0.5f || distance > 7f) return false;

        // A spot on flat ground just beside its owner, on the pig's side.
        Vector3 away = distance > 0.05f ? fromOwner / distance : RandomFlatDirection();
        if (!TryGround(ownerFeet + away * 0.85f, out Vector3 spot, out Vector3 normal) ||
            normal.y < MinGroundNormalY || Mathf.Abs(spot.y - ownerFeet.y) > 0.5f) return false;

        _target = spot;
        StartActivity(PigActivity.Cuddle, 14f);
        _nextCuddle = Time.time + UnityEngine.Random.Range(360f, 720f);
        return true;
    }

    private bool TryStartInvestigating(Vector3 ownerFeet)
    {
        // The next trip is scheduled before any check, so even a failed search waits 25 to 60
        // seconds.
        _nextSniffTrip = Time.time + UnityEngine.Random.Range(25f, 60f);

        float reach = Def.WanderRadius * 1.5f;
        var candidates = new List<(Vector3 position, float approach, UnityEngine.Object source)>();

        // A candidate must be within 1.5 × WanderRadius of the owner and within 10 m of the pig,
        // both measured flat, and must not be the thing sniffed last.
        void Consider(UnityEngine.Object thing, Vector3 position, float approach)
        {
            if (thing == _lastSniffed) return;
            Vector3 fromOwner = position - ownerFeet;
            Vector3 fromPig = position - transform.position;
            fromOwner.y = 0f; fromPig.y = 0f;
            if (fromOwner.magnitude < reach && fromPig.magnitude < 10f) candidates.Add((position, approach, thing));
        }

        foreach (Item item in Item.ALL_ITEMS)
            if (item != null && item.itemState == ItemState.Ground) Consider(item, item.transform.position, 0.35f);

        foreach (Luggage luggage in Luggage.ALL_LUGGAGE)
            if (luggage != null) Consider(luggage, luggage.transform.position, 0.75f);

        if (candidates.Count == 0) return false;

        (Vector3 position, float approach, UnityEngine.Object source) = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        // The standing spot is on the pig's near side of the object, approach metres out, and must
        // be walkable and within 0.6 m of the object's height.
        Vector3 awayFromPig = transform.position - position;
        awayFromPig.y = 0f;
        awayFromPig = awayFromPig.sqrMagnitude > 0.01f ? awayFromPig.normalized : RandomFlatDirection();

        if (!TryGround(position + awayFromPig * approach, out Vector3 spot, out Vector3 normal) ||
            normal.y < MinGroundNormalY || Mathf.Abs(spot.y - position.y) > 0.6f) return false;

        _target = spot;
        _sniffTarget = position;
        _lastSniffed = source;
        StartActivity(PigActivity.Investigate, 12f);
        return true;
    }

    // Standing still for a while, then lying down and perhaps falling asleep.
    private void Rest(Character owner, float dt)
    {
        // Drives the lie-down from the rest clock, then rolls for sleep while the pig lies.
        _restTime += dt;

        switch (State)
        {
            case PigState.Idle:
            {
                // By a fire they lie down almost straight away.
                if (_restTime > (_campfire != null ? 1.5f : Def.LieDownAfter) && Time.time >= _standUpUntil)
                {
                    State = PigState.Lying;
                    _lyingTime = 0f;
                    _sleepRolled = false;
                    // Beside a fire the nap lasts 2 to 4 minutes, otherwise the species' nap
                    // range. The activity timer is stretched so the nap is not cut short.
                    _napUntil = Time.time + (_campfire != null ? UnityEngine.Random.Range(120f, 240f) : UnityEngine.Random.Range(Def.NapSeconds.x, Def.NapSeconds.y));
                    _activityUntil = Mathf.Max(_activityUntil, _napUntil);
                }
                break;
            }
            case PigState.Lying:
            {
                _lyingTime += dt;
                // Sleep is rolled once per lie-down, after SleepAfter seconds, with an 85% chance
                // beside a fire.
                if (!_sleepRolled && _lyingTime > Def.SleepAfter)
                {
                    _sleepRolled = true;
                    if (UnityEngine.Random.value < (_campfire != null ? 0.85f : Def.SleepChance)) State = PigState.Sleeping;
                }
                break;
            }
        }

        // By a fire the pig slowly turns toward the flames and does not look around.
        if (_campfire != null)
        {
            FaceTowards(_campfire.transform.position, degreesPerSecond: 90f, dt);
            return;
        }

        if (State == PigState.Idle) LookAround(owner, dt);
    }

    // Mostly scanning the horizon, sometimes turning round to look back at the person it is sitting with.
    private void LookAround(Character owner, float dt)
    {
        // Picks a new look direction about every 4 seconds on average (a chance of 0.25 per
        // second). Half the time it looks at its owner; otherwise it turns up to 80 degrees either
        // way.
        if (UnityEngine.Random.value < dt * 0.25f)
        {
            Vector3 toOwner = owner.Center - transform.position;
            toOwner.y = 0f;
            _lookYaw = UnityEngine.Random.value < 0.5f && toOwner.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(toOwner).eulerAngles.y
                : _yaw + UnityEngine.Random.Range(-80f, 80f);
        }
        _yaw = Mathf.MoveTowardsAngle(_yaw, _lookYaw, 70f * dt);
    }

    /// <summary>
    /// Turns the heading toward a point at a limited rate; a point within 0.1 m horizontally leaves
    /// the heading unchanged.
    /// </summary>
    private void FaceTowards(Vector3 point, float degreesPerSecond, float dt)
    {
        Vector3 toward = point - transform.position;
        toward.y = 0f;
        if (toward.sqrMagnitude > 0.01f)
            _yaw = Mathf.MoveTowardsAngle(_yaw, Quaternion.LookRotation(toward).eulerAngles.y, degreesPerSecond * dt);
    }

    // --- Remote simulation ---------------------------------------------------------------------

    private void FollowNetworkState(float dt)
    {
        // Compares against the squared distance, so a gap over 5 m snaps straight to the received
        // position. Smaller gaps close with frame-rate-independent smoothing, about 18% per frame
        // at 60 fps.
        if ((transform.position - _netPosition).sqrMagnitude > TeleportDistance)
            transform.position = _netPosition;
        else
            transform.position = Vector3.Lerp(transform.position, _netPosition, 1f - Mathf.Exp(-12f * dt));

        _yaw = Mathf.LerpAngle(_yaw, _netYaw, 1f - Mathf.Exp(-10f * dt));
        ApplyRotation();
    }

    /// <summary>
    /// The target rotation is the heading plus 60% of the tilt toward the ground normal below the
    /// pig, kept upright in the backpack. The applied rotation eases toward it at rate 14.
    /// </summary>
    private void ApplyRotation()
    {
        // Tilt a little with the slope of the ground.
        Quaternion rotation = Quaternion.Euler(0f, _yaw, 0f);
        if (State != PigState.InBackpack && TryGround(transform.position, out _, out Vector3 normal))
            rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, normal), 0.6f) * rotation;
        transform.rotation = Quaternion.Slerp(transform.rotation, rotation, 1f - Mathf.Exp(-14f * Time.deltaTime));
    }

    // --- Helpers -------------------------------------------------------------------------------

    private static bool OwnerIsBusyClimbing(Character owner)
    {
        // The owner counts as busy while climbing walls, ropes or vines, while passed out, or
        // after more than 1.2 seconds in the air; any of these sends the pig into the backpack.
        CharacterData data = owner.data;
        return data.isClimbing || data.isRopeClimbing || data.isVineClimbing || data.passedOut || (!data.isGrounded && data.sinceGrounded > 1.2f);
    }

    /// <summary>
    /// A 0.4 m sideways shift whose side depends on the parity of the species id, so pigs of
    /// different parity follow on different sides.
    /// </summary>
    private Vector3 SideOffset(Vector3 away)
    {
        Vector3 side = Vector3.Cross(Vector3.up, away);
        return side * (Def.Id % 2 == 0 ? 0.4f : -0.4f);
    }

    /// <summary>
    /// Tries six random points within WanderRadius of the owner, rejecting those inside
    /// PersonalSpace or on missing or too steep ground. If all six fail it returns the current
    /// position, which MoveTowards treats as arrived and turns into a rest.
    /// </summary>
    private Vector3 PickWanderPoint(Vector3 ownerFeet)
    {
        for (int attempt = 0; attempt < 6; attempt++)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * Def.WanderRadius;
            Vector3 candidate = ownerFeet + new Vector3(offset.x, 0f, offset.y);
            Vector3 fromFeet = candidate - ownerFeet;
            if (fromFeet.magnitude < Def.PersonalSpace) continue;

            if (TryGround(candidate, out Vector3 point, out Vector3 normal) && normal.y >= MinGroundNormalY)
                return point;
        }
        return transform.position;
    }

    private static Vector3 RandomFlatDirection()
    {
        // A zero-length random vector normalises to zero, so the fallback keeps the result a unit
        // vector.
        Vector2 random = UnityEngine.Random.insideUnitCircle.normalized;
        return random.sqrMagnitude > 0.5f ? new Vector3(random.x, 0f, random.y) : Vector3.forward;
    }

    private void UpdateHopOut(Character owner, float dt)
    {
        CharacterData data = owner.data;
        // Settled means not busy, on the ground and moving slower than 2.5 m/s.
        bool settled = !OwnerIsBusyClimbing(owner) && data.isGrounded && data.avarageVelocity.magnitude < StuckGiveUpSeconds;
        _settledTime = settled ? _settledTime + dt : 0f;

        // Near a lit fire it hops out sooner, and even off flat ground.
        Campfire fire = NearestLitCampfire(owner.Center, 12f);
        bool onFlatGround = data.groundNormal.y > 0.8f;
        // With a HopOutDelay of 0.5, the wait is 1.5 seconds settled beside a lit fire within 12
        // m, or 3.5 seconds otherwise. Without a fire, the owner must also stand on ground with a
        // normal y above 0.8.
        float wait = (fire != null ? 1f : 3f) + Def.HopOutDelay;

        if (_settledTime >= wait && ((fire != null) || onFlatGround)) HopOut(owner, fire);
    }

    private void HopOut(Character owner, Campfire fire)
    {
        Vector3 landing;
        if (fire != null)
        {
            // Next to a fire, the pig aims straight for its spot by the fire, which also sets
            // _campfire.
            ChooseCampfireSpot(owner, fire);
            landing = _campfireSpot;
        }
        else landing = LandingBesideOwner(owner);

        // The arc starts from the top of the backpack seat when one is found, otherwise from the
        // owner's centre.
        StartHopArc(BackpackSeat.TryGet(owner, _size / 1.3f, out BackpackSeat seat) ? seat.Top : owner.Center, landing);

        _settledTime = 0f;
        // Every client plays the hop-out reaction, but the arc itself is simulated only here and
        // reaches the others through the stream.
        photonView.RPC(nameof(RPC_React), RpcTarget.All, (byte)Reaction.HopOut);
    }

    // Called only in the owner's own simulation: everyone else follows the position that results.
    private void StartHopArc(Vector3 from, Vector3 to)
    {
        _hopFrom = from;
        _hopTo = to;
        _hopTime = 0f;
        // Duration grows by 0.12 seconds per metre from a base of 0.35, clamped to 0.4 to 0.8; a 3
        // m hop takes 0.71 seconds.
        _hopDuration = Mathf.Clamp(0.35f + Vector3.Distance(from, to) * 0.12f, 0.4f, 0.8f);
        transform.position = from;
        _lastPosition = from;
        State = PigState.Idle;

        Vector3 face = to - from;
        face.y = 0f;
        if (face.sqrMagnitude > 0.01f) _yaw = Quaternion.LookRotation(face).eulerAngles.y;
    }

    private void UpdateHopArc(Character owner, float dt)
    {
        _hopTime += dt;
        float t = Mathf.Clamp01(_hopTime / _hopDuration);
        // Straight-line interpolation plus a parabola of 1.2 · t · (1 − t), peaking 0.3 m above
        // the line halfway through.
        transform.position = Vector3.Lerp(_hopFrom, _hopTo, t) + Vector3.up * (1.2f * t * (1f - t));
        ApplyRotation();

        if (t >= 1f)
        {
            _hopTime = -1f;
            // Lands on the ground near the target and starts a short rest; shy pigs, with
            // curiosity below 0.4, sniff on landing.
            PlaceNear(_hopTo, owner);
            if (Def.Curiosity < 0.4f) Gesture(PigGesture.Sniff, 2.0f);
        }
    }

    private Vector3 LandingBesideOwner(Character owner)
    {
        // Tries four spots around the owner's feet, starting behind and to the species' side, and
        // takes the first walkable one within 0.5 m of their height. If none fits, it returns a
        // point in a random direction without checking the ground.
        Vector3 feet = owner.data.groundPos;
        Vector3 behind = -OwnerLookFlat(owner);
        Vector3 side = Vector3.Cross(Vector3.up, behind) * (Def.Id % 2 == 0 ? 1f : -1f);
        Vector3[] candidates = { behind * 0.6f + side * 1f, side * 1.2f, behind * 1.2f + side * 0.4f, -side * 1f };

        foreach (Vector3 offset in candidates)
        {
            if (TryGround(feet + offset, out Vector3 point, out Vector3 normal) &&
                normal.y >= MinGroundNormalY &&
                Mathf.Abs(point.y - feet.y) < 0.5f) return point;
        }
        return feet + RandomFlatDirection() * Def.FollowStopDistance;
    }

    // Puts the pig on the ground behind its owner, somewhere it can reach, from which it follows normally.
    private void CatchUpFromBehind(Character owner, Vector3 ownerFeet)
    {
        // Behind means opposite to where the owner is looking, so the pig turns up outside their
        // view.
        Vector3 away = -OwnerLookFlat(owner);
        Vector3 side = Vector3.Cross(Vector3.up, away) * (Def.Id % 2 == 0 ? 1f : -1f);
        // Offsets are tried in order from 6 m behind down to 2 m, with sideways spots in between.
        // The first walkable one within 1.2 m of the owner's height wins and restarts following.
        Vector3[] offsets = { away * 6f + side * 1.0f, away * 4.5f - side * 1.5f, away * 3f + side * 2.5f, side * 3f, -side * 3f, away * 2f };

        foreach (Vector3 offset in offsets)
        {
            if (TryGround(ownerFeet + offset, out Vector3 point, out Vector3 normal) &&
                normal.y >= MinGroundNormalY &&
                Mathf.Abs(point.y - ownerFeet.y) < 1.2f)
            {
                transform.position = point;
                _lastPosition = point;
                State = PigState.Idle;
                StartActivity(PigActivity.Follow, 30f);
                Plugin.Verbose($"{Def.Key} caught up from behind");
                return;
            }
        }

        // Nowhere suitable behind: it is dropped near its owner instead.
        PlaceNear(ownerFeet + away * Def.FollowStopDistance, owner);
    }

    private static Vector3 OwnerLookFlat(Character owner)
    {
        // Prefers the flat look direction, then the character's forward, then world forward if
        // both are near zero.
        Vector3 look = owner.data.lookDirection_Flat;
        look.y = 0f;
        if (look.sqrMagnitude < 0.01f) look = owner.transform.forward;
        look.y = 0f;
        return look.sqrMagnitude > 0.01f ? look.normalized : Vector3.forward;
    }

    // Is the pig within the main camera's view and not hidden behind the ground?
    private bool IsSeenByOwner()
    {
        // Without a main camera, the pig counts as unseen.
        Camera camera = MainCamera.instance != null ? MainCamera.instance.cam : null;
        if (camera == null) return false;

        Vector3 point = _visual != null ? _visual.Center : transform.position;
        Vector3 viewport = camera.WorldToViewportPoint(point);
        // Visible means in front of the camera, within 80 m, inside the viewport with a 5% margin,
        // and with no ground layer between the camera and the pig.
        if (viewport.z <= 0f || viewport.z > 80f || viewport.x < -0.05f || viewport.x > 1.05f || viewport.y < -0.05f || viewport.y > 1.05f)
            return false;

        return !Physics.Linecast(camera.transform.position, point, GroundMask, QueryTriggerInteraction.Ignore);
    }

    // Warmth: rather than checking the fire again every few frames, it keeps heading for one spot, and gives the fire up
    // once it goes out or its owner walks away from it.
    // Returns true while the fire holds its attention, so the other behaviours leave the pig alone for now.
    private bool UpdateCampfire(Character owner, float dt)
    {
        // An adopted fire is kept only while it stays lit and the owner stays within 9 m of it.
        if (_campfire != null)
        {
            bool ownerHasBrokeOff = (owner.Center - _campfire.transform.position).sqrMagnitude < 9f * 9f;
            if (!_campfire.Lit || !ownerHasBrokeOff) { _campfire = null; return false; }
        }
        else
        {
            // A new fire is adopted only when one is lit within 6 m of the owner and the owner has
            // been grounded and slower than 1 m/s for 2 seconds plus HopOutDelay.
            Campfire nearest = NearestLitCampfire(owner.Center, 6f);
            bool ownerSettled = owner.data.isGrounded && owner.data.avarageVelocity.magnitude < 1f;
            _settledTime = nearest != null && ownerSettled ? _settledTime + dt : 0f;
            if (nearest == null || _settledTime < 2f + Def.HopOutDelay) return false;
            ChooseCampfireSpot(owner, nearest);
        }

        Vector3 toSpot = _campfireSpot - transform.position;
        toSpot.y = 0f;
        // The pig wanders to its spot and, once within 0.35 m, rests there on an effectively
        // endless timer until the fire is dropped. The Wander restarts only when its target
        // changes, so its timer is not reset every frame.
        if (toSpot.magnitude > 0.35f)
        {
            if (_activity != PigActivity.Wander || (_target - _campfireSpot).sqrMagnitude > 0.01f)
            {
                _target = _campfireSpot;
                StartActivity(PigActivity.Wander, 10f);
            }
        }
        else if (_activity != PigActivity.Rest) StartActivity(PigActivity.Rest, 9999f);

        return true;
    }

    /// <summary>
    /// The spot is 1 to 1.35 m from the fire, rotated 35 to 70 degrees from the owner's side in a
    /// direction set by the species id's parity. If no ground is found there, the unlifted point is
    /// used.
    /// </summary>
    private void ChooseCampfireSpot(Character owner, Campfire fire)
    {
        _campfire = fire;
        Vector3 centre = fire.transform.position;
        Vector3 outward = owner.Center - centre;
        outward.y = 0f;
        if (outward.sqrMagnitude < 0.01f) outward = Vector3.forward;

        float side = Def.Id % 2 == 0 ? 1f : -1f;
        Vector3 away = Quaternion.Euler(0f, side * UnityEngine.Random.Range(35f, 70f), 0f) * outward.normalized;
        Vector3 candidate = centre + away * UnityEngine.Random.Range(1f, 1.35f);
        _campfireSpot = TryGround(candidate, out Vector3 grounded, out _) ? grounded : candidate;
    }

    private static Campfire NearestLitCampfire(Vector3 from, float radius)
    {
        Campfire best = null;
        // Starting from the radius squared means only fires strictly inside the radius are
        // returned, and null when none are.
        float bestDistance = radius * radius;
        foreach (Campfire fire in Campfire.ALL_CAMPFIRES)
        {
            if (fire == null || !fire.Lit) continue;
            float distance = (fire.transform.position - from).sqrMagnitude;
            if (distance < bestDistance) { best = fire; bestDistance = distance; }
        }
        return best;
    }

    /// <summary>
    /// Grounds the point, falling back to the ground under the owner and then to the owner's
    /// centre. It then resets gait tracking and starts a short rest.
    /// </summary>
    private void PlaceNear(Vector3 point, Character owner)
    {
        Vector3 position = TryGround(point, out Vector3 grounded, out _) ? grounded :
            TryGround(owner.Center, out grounded, out _) ? grounded : owner.Center;
        transform.position = position;
        _lastPosition = position;
        State = PigState.Idle;
        StartActivity(PigActivity.Rest, UnityEngine.Random.Range(1f, 3f));
    }

    private static bool TryGround(Vector3 around, out Vector3 point, out Vector3 normal)
    {
        // Casts 4 m down from 1.2 m above the point, so ground from 1.2 m above to 2.8 m below is
        // found. On a miss it returns the point unchanged with an upward normal, so callers must
        // check the result.
        if (Physics.Raycast(around + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 4f, GroundMask, QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
            normal = hit.normal;
            return true;
        }
        point = around;
        normal = Vector3.up;
        return false;
    }

    // --- Network synchronisation ---------------------------------------------------------------

    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        // The write and read order must match: position, yaw, state byte, trust byte.
        if (stream.IsWriting)
        {
            stream.SendNext(transform.position);
            stream.SendNext(_yaw);
            stream.SendNext((byte)State);
            // Trust is quantised to a byte, so 0.5 is sent as 128 and read back as about 0.502.
            stream.SendNext((byte)Mathf.RoundToInt(Mathf.Clamp01(_trust) * 255f));
        }
        else
        {
            _netPosition = (Vector3)stream.ReceiveNext();
            _netYaw = (float)stream.ReceiveNext();
            // Remote clients take State straight from the owner on every update.
            State = (PigState)(byte)stream.ReceiveNext();
            _trust = (byte)stream.ReceiveNext() / 255f;
        }
    }

    /// <summary>
    /// Sent to all clients including this one, so local effects also play through the same RPC.
    /// </summary>
    public void React(Reaction reaction) => photonView.RPC(nameof(RPC_React), RpcTarget.All, (byte)reaction);

    // Played on every client.
    internal void Gesture(PigGesture gesture, float seconds) =>
        photonView.RPC(nameof(RPC_Gesture), RpcTarget.All, (byte)gesture, seconds);

    [PunRPC]
    private void RPC_Gesture(byte gesture, float seconds)
    {
        if (!_initialized) return;
        var kind = (PigGesture)gesture;
        _visual.Gesture(kind, seconds);

        // Besides the animation, three gesture kinds also play a matching sound.
        switch (kind)
        {
            case PigGesture.Chatter: _audio.Play(PigSound.Chatter, 0.75f); break;
            case PigGesture.RumbleStrut: _audio.Play(PigSound.Rumble, 0.85f); break;
            case PigGesture.LookUp: _audio.Play(PigSound.Chirp, 0.6f); break;
        }
    }

    [PunRPC]
    private void RPC_React(byte reaction, PhotonMessageInfo info)
    {
        if (!_initialized) return;
        switch ((Reaction)reaction)
        {
            case Reaction.Petted:
            case Reaction.HopOut:
                _visual.Hop(1);
                _audio.Play(PigSound.Chirp, 0.6f);
                break;
            case Reaction.Ate:
                // Eating clears the beg streak on every client; GainTrust itself acts only on the
                // owner.
                _begStreak = 0;
                GainTrust(TrustPerFood);
                if (Def.Curiosity < 0.4f) _visual.Gesture(PigGesture.Sniff, 1.4f);
                _visual.Hop(3);
                _visual.Chew(3f);
                _audio.Play(PigSound.Munch, 0.9f);
                break;
            case Reaction.AteFavourite:
                _begStreak = 0;
                GainTrust(TrustPerTreat);
                // Falls back to six hops when the popcorn jump is not played.
                if (!_visual.Popcorn(3)) _visual.Hop(6);
                _visual.Chew(5f);
                _audio.Play(PigSound.Wheek, 0.9f);
                _audio.Play(PigSound.Munch, 0.85f, 0.5f);
                break;
            case Reaction.Refused:
                _visual.Shake();
                _audio.Play(PigSound.Squeak, 0.45f);
                break;
            case Reaction.Nipped:
                _visual.Lunge();
                _audio.Play(PigSound.Squeak, 1.0f);
                // Ends petting immediately. The owner's simulation then moves the pig away from
                // whoever sent the reaction: 1.6 m after a nip, 1.2 m when it has had enough.
                _lastPettingSignal = -10f;
                if (photonView.IsMine) ScurryAwayFrom(SenderPosition(info), 1.6f);
                break;
            case Reaction.HadEnough:
                _audio.Play(PigSound.Squeak, 0.7f);
                _lastPettingSignal = -10f;
                if (photonView.IsMine) ScurryAwayFrom(SenderPosition(info), 1.2f);
                break;
        }
    }

    // --- Petting feedback (sent by the player doing the petting) ---------------------------------------------

    public void SendPetting(float purr, bool active = true)
    {
        // Applies the petting locally at once and sends it to the other clients, with the purr
        // quantised to a byte. The petter's position is their character's centre, or the pig's own
        // position if there is no local character.
        Vector3 petterPosition = Character.localCharacter != null ? Character.localCharacter.Center : transform.position;
        SetPettingLocal(purr, petterPosition, active);
        photonView.RPC(nameof(RPC_Petting), RpcTarget.Others, (byte)Mathf.RoundToInt(Mathf.Clamp01(purr) * 255f), active);
    }

    [PunRPC]
    private void RPC_Petting(byte purr, bool active, PhotonMessageInfo info)
    {
        // Receivers use the sender's character centre as the petter position.
        if (_initialized) SetPettingLocal(purr / 255f, SenderPosition(info), active);
    }

    private void SetPettingLocal(float purr, Vector3 petterPosition, bool active)
    {
        // An inactive signal ends petting immediately and silences the purr.
        _lastPettingSignal = active ? Time.time : -10f;
        _petterPosition = petterPosition;
        SetPurr(active ? purr : 0f);
    }

    private void SetPurr(float purr)
    {
        _audio.PurrLevel = purr;
        _visual.Purr = purr;
    }

    private void ScurryAwayFrom(Vector3 from, float metres)
    {
        // Heads the given distance away from a point as a 2 second StepAside.
        Vector3 away = transform.position - from;
        away.y = 0f;
        away = away.sqrMagnitude > 0.01f ? away.normalized : RandomFlatDirection();
        _target = transform.position + away * metres;
        StartActivity(PigActivity.StepAside, 2f);
    }

    /// <summary>
    /// Falls back to the pig's own position when the sender or their character cannot be found.
    /// </summary>
    private Vector3 SenderPosition(PhotonMessageInfo info)
    {
        Character sender = info.Sender != null ? PlayerHandler.GetPlayerCharacter(info.Sender) : null;
        return sender != null ? sender.Center : transform.position;
    }

    /// <summary>
    /// Levels begin at 0.3, 0.6 and 0.9; for example, 0.55 is level 1 and becomes level 2 after one
    /// food (0.63).
    /// </summary>
    private static int TrustLevel(float trust) => trust >= 0.9f ? 3 : trust >= 0.6f ? 2 : trust >= 0.3f ? 1 : 0;

    /// <summary>
    /// Only the owner changes trust, capped at 1, and it passes the new value to PigSummoner to
    /// remember for the species.
    /// </summary>
    private void GainTrust(float amount)
    {
        if (!photonView.IsMine || !Def.LearnsTrust) return;
        _trust = Mathf.Min(1f, _trust + amount);
        PigSummoner.RememberTrust(Def, _trust);
    }

    // --- Hosting the group conversation (owner only; see PigSocial) ---------------------------------------

    // Free to join a conversation: owned here, on the ground, not hopping, being petted or at a fire, and resting or
    // wandering.
    internal bool IsFreeForSocial =>
        _initialized && photonView.IsMine && _hopTime < 0f && State != PigState.InBackpack && !IsBeingPetted &&
        _campfire == null && _activity is PigActivity.Wander or PigActivity.Rest;

    internal bool InSocial => _activity == PigActivity.Social;

    internal bool IsLying => State is PigState.Lying or PigState.Sleeping;
    internal bool IsAsleep => State == PigState.Sleeping;

    internal float YawDegrees => _yaw;
    // How big it is standing: the size it was born at, times its breed.
    internal float SizeFactor => (_size * Def.Scale) / 1.3f;

    /// <summary>
    /// Hands the pig to the conversation host for up to 600 seconds; a lying pig first stands, with
    /// 1.3 seconds before it can walk.
    /// </summary>
    internal void BeginSocial()
    {
        StartActivity(PigActivity.Social, 600f);
        if (State is PigState.Lying or PigState.Sleeping)
        {
            State = PigState.Idle;
            _standUpUntil = Time.time + 1.3f;
        }
    }

    // A rest before it wanders off again.
    internal void EndSocial(float restSeconds)
    {
        // Only ends a conversation that is still running, so other activities are not cut short.
        if (_activity == PigActivity.Social) StartActivity(PigActivity.Rest, restSeconds);
    }

    // Walks towards the point once it is standing; true once it is there.
    internal bool SocialWalk(Vector3 point, float speedFactor, float dt)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude < 0.04f) return true;
        if (Time.time < _standUpUntil) return false; // still getting to its feet

        // Runs when the speed factor exceeds 1.8, and records that it moved so SimulateAsOwner
        // keeps the walking state this frame.
        _socialMoved = MoveTowards(point, 1f * Def.SpeedMultiplier * speedFactor, run: speedFactor > 1.8f, dt, arriveDistance: 0.02f);
        return false;
    }

    internal void SocialFace(Vector3 point, float dt) => FaceTowards(point, degreesPerSecond: 260f, dt);

    /// <summary>
    /// Lies down or sleeps at once for the given seconds. A _restTime of 99 is past any lie-down
    /// threshold; a lying pig can still roll for sleep later, but a sleeping one does not roll
    /// again.
    /// </summary>
    internal void SocialLieDown(bool sleep, float seconds)
    {
        StartActivity(PigActivity.Rest, seconds);
        State = sleep ? PigState.Sleeping : PigState.Lying;
        _lyingTime = 0f;
        _sleepRolled = sleep;
        _restTime = 99f;
        _napUntil = Time.time + seconds;
        _activityUntil = _napUntil;
    }

    /// <summary>
    /// Not offered before setup, while in the backpack, or while a petting window is already open.
    /// </summary>
    public bool IsInteractible(Character interactor) => CanBePetted && !PettingWindow.IsActive;

    public void Interact(Character interactor)
    {
        // Only the local interactor opens the petting window, and only when PettingWindow allows a
        // start.
        if (!interactor.IsLocal || !PettingWindow.CanStart) return;
        Plugin.Verbose($"{interactor.characterName} starts petting {Def.Key}");
        PettingWindow.Begin(this);
    }

    public void HoverEnter() => _visual.SetHighlighted(true);
    public void HoverExit() => _visual.SetHighlighted(false);
    public Vector3 Center() => _visual != null ? _visual.Center : transform.position;
    public Transform GetTransform() => transform;

    // Interaction prompt text.
    public string GetInteractionText() => Lang.Get("ui.pet");
    // The name shown when hovering over the pig.
    public string GetName() => Def.DisplayName;
    public bool SecondaryInteractOnly => false;
    public bool AllowInteraction() => CanBePetted;

    // prompt when holding something you can offer to them.
    public string GetPrompt() => Lang.Get("ui.feed");

    /// <summary>
    /// Runs for the player offering the item. Wanted food uses up one use of the item, broadcasts
    /// the eating reaction and shows a message; anything else is refused with a message matching
    /// the verdict.
    /// </summary>
    public void AcceptItem(Item item, Character interactor)
    {
        string name = item.GetItemName(null);
        FoodVerdict verdict = FoodRules.Evaluate(item);
        Plugin.Verbose($"{interactor.characterName} offers {FoodRules.PrefabName(item)} ({name}) to {Def.Key}: {verdict}");

        if (verdict <= FoodVerdict.Favourite)
        {
            bool favourite = verdict == FoodVerdict.Favourite;
            IItemAcceptor.ConsumeOneUse(item);
            React(favourite ? Reaction.AteFavourite : Reaction.Ate);
            PigSummoner.ShowMessage(Lang.ForPig(Def, favourite ? "food.ate_favourite" : "food.ate", ("item", name)));
            if (Def.LearnsTrust)
            {
                // Reaching a new trust level gets its own message.
                int before = TrustLevel(_trust);
                // Predicts the new level from the current trust, because the gain itself happens
                // in RPC_React on the owner. For example, 0.55 plus a treat's 0.2 gives 0.75,
                // moving from level 1 to level 2.
                int after = TrustLevel(Mathf.Min(1f, _trust + (favourite ? TrustPerTreat : TrustPerFood)));
                if (after > before) PigSummoner.ShowMessage(Lang.ForPig(Def, $"trust.{after}"));
            }
        }
        else
        {
            React(Reaction.Refused);
            PigSummoner.ShowMessage(Lang.FoodRefusal(Def, name, verdict));
        }
    }
}
