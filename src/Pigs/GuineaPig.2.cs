/*
 * Runs a networked guinea pig companion: the owning machine simulates it each frame and every
 * other machine shows the synced result. On the owner, Update sends control through
 * SimulateAsOwner. That method handles the backpack and the hop-out arc, catch-up teleports, and
 * the campfire, social and jar-scene takeovers. Then ChooseActivity picks an activity and target,
 * which MoveTowards walks over raycast ground; fields such as _activity, _target and
 * _activityUntil carry that choice between the methods. OnPhotonSerializeView streams position,
 * yaw, state and trust, and FollowNetworkState eases towards them elsewhere. Reactions, gestures,
 * petting and jar phases go out as RPCs, feeding and petting arrive through the interaction and
 * item-acceptor methods, and LateUpdate, with execution order 31000 placing it after lower-ordered
 * scripts, poses a riding pig on its owner's pack.
 */
using System.Collections.Generic;
using GuineaPigsAndTreats.Audio;
using GuineaPigsAndTreats.Food;
using GuineaPigsAndTreats.Riding;
using GuineaPigsAndTreats.Treats;
using GuineaPigsAndTreats.UI;
using GuineaPigsAndTreats.Visuals;
using PEAKLib.Items.ItemAcceptor;
using Photon.Pun;
using UnityEngine;

namespace GuineaPigsAndTreats.Pigs;

// A guinea pig is a networked photon object. Its owner's machine decides
// where it walks; everyone else is shown the synced position, facing, state
// and trust. Moments that belong to everyone (gestures, reactions, petting,
// the pea jar scene) go over as RPCs.
[DefaultExecutionOrder(31000)]
internal sealed class GuineaPig : MonoBehaviourPun, IPunObservable, IPunInstantiateMagicCallback, IInteractible, IItemAcceptor
{
    private const float WalkSpeed = 1f;
    /// <summary>
    /// Paces are in metres per second and are multiplied by Def.SpeedMultiplier where used;
    /// RunSpeed applies only while following farther than RunDistance, and the catch-up pace never
    /// exceeds MaxCatchUpSpeed.
    /// </summary>
    private const float RunSpeed = 3.2f;
    /// <summary>
    /// Beyond this horizontal distance from the owner, a following pig switches to running and
    /// MoveSpeed starts raising its pace.
    /// </summary>
    private const float RunDistance = 7f;
    /// <summary>
    /// Past 25 m horizontally or 7 m vertically from the owner's feet, the pig reappears behind the
    /// owner, but only while the owner's camera cannot see it; ForceTeleportDistance drops that
    /// condition.
    /// </summary>
    private const float TeleportDistance = 25f;
    private const float TeleportHeight = 7f;
    private const float ForceTeleportDistance = 45f;  // catches up even when the owner can see it
    private const float MaxCatchUpSpeed = 9f;
    /// <summary>
    /// Seconds of blocked steps before MoveTowards gives up; a following pig that is also in view
    /// waits 2.5 times longer before it catches up.
    /// </summary>
    private const float StuckGiveUpSeconds = 2.5f;
    /// <summary>
    /// A step is taken only onto ground within this height of the current feet and with a normal
    /// whose y is at least MinGroundNormalY, which is a slope of about 57 degrees at most.
    /// </summary>
    private const float MaxStepHeight = 0.45f;
    private const float MinGroundNormalY = 0.55f;
    /// <summary>
    /// Horizontal distance under which two pigs count as overlapping, so that a standing, resting
    /// one steps away.
    /// </summary>
    private const float PigSpacing = 0.45f;
    // Petting counts as going on for this long after the last petting signal.
    private const float PettingSignalTimeout = 1.5f;

    private PigVisual _visual;
    private PigAudio _audio;
    /// <summary>
    /// Set by Initialize; Update, LateUpdate and the RPC handlers return early before it, so none
    /// of them touches _visual or _audio before they are built.
    /// </summary>
    private bool _initialized;
    internal bool LeftSide => _leftSide;
    private PigActivity _activity = PigActivity.Rest;
    /// <summary>
    /// Time.time after which ChooseActivity may replace the current activity; naps and the campfire
    /// push it far ahead.
    /// </summary>
    private float _activityUntil;
    private Vector3 _target;
    /// <summary>
    /// Seconds of consecutive blocked steps in MoveTowards; every successful step and every
    /// StartActivity reset it.
    /// </summary>
    private float _stuckTime;
    // Mid-hop, flying from the bag to the ground; negative when not hopping.
    private float _hopTime = -1f;
    private float _hopDuration;
    private Vector3 _hopFrom;
    private Vector3 _hopTo;
    private float _yaw;
    /// <summary>
    /// The heading the pig turns towards while idle, picked afresh by StartActivity and by the
    /// occasional glances in LookAround.
    /// </summary>
    private float _lookYaw;
    /// <summary>
    /// Seconds spent at rest; once this passes Def.LieDownAfter, an idle pig lies down.
    /// </summary>
    private float _restTime;
    private float _lyingTime;
    /// <summary>
    /// Whether this lying spell has already used its one roll for falling asleep.
    /// </summary>
    private bool _sleepRolled;
    private float _napUntil;
    /// <summary>
    /// Walking is held back until this time after getting up, so the stand-up pose can play.
    /// </summary>
    private float _standUpUntil;
    /// <summary>
    /// Seconds the owner has stood settled. Both the hop-out wait in the backpack and the campfire
    /// wait on the ground use it, and it is reset when the pig goes back into the bag or hops out.
    /// </summary>
    private float _settledTime;
    // Available on the owner's machine only.
    private Campfire _campfire;
    private Vector3 _campfireSpot;
    // The owner's character as seen from another machine, found once by owner.
    private Character _ownerCharacter;
    /// <summary>
    /// Size from the instantiation data, clamped to 0.8..2; it multiplies with Def.Scale for the
    /// collider and the visual.
    /// </summary>
    private float _size = 1f;

    public PigDefinition Def { get; private set; } = PigDefinitions.Gerda;
    public PigVisual Visual => _visual;

    // The synced state.
    public PigState State { get; private set; }
    private Vector3 _petterPosition;
    /// <summary>
    /// Starting ten seconds in the past keeps IsBeingPetted false from the very first frame.
    /// </summary>
    private float _lastPettingSignal = -10f;
    /// <summary>
    /// SocialWalk sets this when it moved the pig, and the owner's next simulation frame clears it.
    /// </summary>
    private bool _socialMoved;
    /// <summary>
    /// Latest position and yaw received from the owner; only non-owner machines ease towards them.
    /// </summary>
    private Vector3 _netPosition;
    private float _netYaw;
    /// <summary>
    /// Position at the end of the last Update, used to measure the shown walking speed. Teleports
    /// and hops overwrite it, so a jump doesn't show as a burst of speed.
    /// </summary>
    private Vector3 _lastPosition;
    private Vector3 _sniffTarget;
    /// <summary>
    /// The item or bag sniffed last; the next investigation skips it, so the pig doesn't go back to
    /// the same thing.
    /// </summary>
    private Object _lastSniffed;
    private float _nextSniffTrip;
    private float _nextCuddle;
    /// <summary>
    /// Whether an Investigate or Cuddle walk has reached its target; StartActivity clears it.
    /// </summary>
    private bool _arrived;

    // Trust, earned by feeding on the owner's machine, synced out.
    private float _trust;

    private float _nextChirp;
    /// <summary>
    /// _nextBegCheck limits the search for nearby food to twice a second; _nextBeg spaces out the
    /// begging wheeks.
    /// </summary>
    private float _nextBegCheck;
    private float _nextBeg;
    /// <summary>
    /// Result of the last food search and who held the food. ChooseActivity and Info read these as
    /// well as the voice.
    /// </summary>
    private FoodVerdict _foodNearby = FoodVerdict.NotFood;
    private Character _foodHolder;
    /// <summary>
    /// Makes the riding log line on other machines appear only once per pig.
    /// </summary>
    private bool _loggedRemoteRide;
    public bool CanBePetted => _initialized && State != PigState.InBackpack;
    public bool IsBeingPetted => Time.time - _lastPettingSignal < PettingSignalTimeout;
    // Which side of the owner it keeps to, so every player sees the same side.
    private bool _leftSide;
    /// <summary>
    /// The owner's centre on the last frame they were alive; the pig looks there while the owner is
    /// dead.
    /// </summary>
    private Vector3 _ownerLastSeen;

    // Trust, 0 (new) .. 1 (old friend). Only definitions that set
    // LearnsTrust learn it; everyone else counts as fully trusting.
    public float Trust => Def.LearnsTrust ? _trust : 1f;
    /// <summary>
    /// Horizontal distance from the owner's feet, set during the owner's simulation; it is infinity
    /// while the owner is dead.
    /// </summary>
    internal float OwnerDistance { get; private set; }
    // Begs in a row, so the asking gets rarer each time.
    private int _begStreak;
    /// <summary>
    /// When this pig was initialized on this machine; Info reports it as time since summoned.
    /// </summary>
    private float _summonedAt;
    /// <summary>
    /// Time of the last Ate or AteFavourite reaction, negative until the first feed, which Info
    /// reports as null.
    /// </summary>
    private float _lastFed = -1f;
    /// <summary>
    /// Name and refusal key of the last item offered from this machine. They are attached to the
    /// happening when this machine's own reaction RPC comes back.
    /// </summary>
    private string _offeredFood;
    private string _offeredReason;
    /// <summary>
    /// Trust gained per ordinary food and per favourite; starting from zero, 13 foods or 5
    /// favourites reach the cap of 1.
    /// </summary>
    private const float TrustPerFood = 0.08f;
    private const float TrustPerTreat = 0.2f;

    /// <summary>
    /// Every enabled pig on this machine, owned or not; OnEnable and OnDisable keep it current, and
    /// the spacing check walks it.
    /// </summary>
    public static readonly List<GuineaPig> All = new List<GuineaPig>();

    /// <summary>
    /// Photon view id of the jar in the current scene, kept so that every later phase RPC names the
    /// same jar.
    /// </summary>
    private int _jarViewId;
    // The pea jar scene: the owner runs the phases, every machine shows the poses.
    internal enum JarPhase : byte { None, Approach, Poke, Back, Nibble }
    /// <summary>
    /// Current phase on this machine, set only through RPC_JarPhase. None means no scene; while it
    /// is anything else, petting and feeding are refused.
    /// </summary>
    private JarPhase _jarPhase;
    /// <summary>
    /// _jarPhaseStart marks when the current phase began here; _jarSceneStart marks when Approach
    /// began, for the overall 25 s limit.
    /// </summary>
    private float _jarPhaseStart;
    private float _jarSceneStart;
    private const float JarSceneMaxSeconds = 25f;
    private PeaJarParts _jar;
    /// <summary>
    /// Whether the flake is shown in the pig's mouth this scene; it is set during Poke at
    /// JarTakeAt, or at the latest on entering Back.
    /// </summary>
    private bool _jarFlakeTaken;

    /// <summary>
    /// Sent as a byte through RPC_React; PlayReaction maps each value to a sound and pose, and most
    /// values also become a happening told through PigsApi.
    /// </summary>
    internal enum Reaction : byte
    {
        Petted,
        Ate,
        Refused,
        HopOut,
        Nipped,
        HadEnough,
        AteFavourite,
    }

    // Approach: walk under the jar's mouth, for at most four seconds.
    private const float JarApproachSeconds = 4f;
    /// <summary>
    /// Approach lasts at least this long before a poke, even when the pig is already in place.
    /// </summary>
    private const float JarMinApproachSeconds = 0.9f;
    // The jar's mouth below this height above the pig's feet is low enough to poke.
    private const float JarLowEnough = 0.42f;
    /// <summary>
    /// If the mouth stays too high, the pig pokes anyway after waiting in place this long.
    /// </summary>
    private const float JarWaitSeconds = 3f;
    // Poke: the head lunge into the jar.
    private const float JarPokeSeconds = 1.8f;
    // Creeping towards the mouth during the poke.
    private const float JarCreepSpeed = 0.06f;
    // The flake is taken this far into the poke.
    private const float JarTakeAt = 1f;
    // Back: a small step away from the jar.
    private const float JarBackSeconds = 0.7f;
    private const float JarBackMetres = 0.18f;
    // Nibble: chewing the flake.
    private const float JarNibbleSeconds = 3.5f;
    /// <summary>
    /// Cap on how far the nose is raised towards the mouth during the poke.
    /// </summary>
    private const float JarMaxReachUp = 0.08f;

    /// <summary>
    /// Called when Photon creates the object on each machine, so remote copies are built from the
    /// same instantiation data as the owner's.
    /// </summary>
    public void OnPhotonInstantiate(PhotonMessageInfo info)
    {
        Initialize();

        // Only a new arrival.
        if (PhotonNetwork.Time - info.SentServerTime < 5d)
        {
            _audio.Play(PigSound.Greet, minInterval: 0.4f);
            PigsApi.Tell(PigHappening.Summoned, this, OwnerCharacter());
        }
    }

    private void Start()
    {
        // Start and OnPhotonInstantiate can come in either order; the flag in Initialize makes the
        // later call return at once.
        Initialize();
    }

    private void Initialize()
    {
        if (_initialized) return;
        _initialized = true;

        photonView.FindObservables(includeInactive: true);

        object[] instantiationData = photonView.InstantiationData;
        // Element 0 of the instantiation data is the catalogue id as a byte, and element 1 is the
        // size as a float clamped to 0.8..2. A missing or wrongly typed element falls back to
        // Gerda and size 1; for example, { (byte)3, 2.5f } gives id 3 at size 2.
        byte typeId = instantiationData != null && instantiationData.Length > 0 && instantiationData[0] is byte id
            ? id
            : PigDefinitions.Gerda.Id;
        float size = instantiationData != null && instantiationData.Length > 1 && instantiationData[1] is float scaleFloat
            ? Mathf.Clamp(scaleFloat, 0.8f, 2f)
            : 1f;
        // A custom pig's look comes across as values rather than a catalogue entry.
        PigDefinition definition = CustomPigs.FromNetwork(instantiationData, out bool leftSide);

        // A custom definition wins; otherwise the id is looked up, with Gerda as the last
        // fallback.
        Def = definition ?? PigDefinitions.Get(typeId) ?? PigDefinitions.Gerda;
        // Catalogue pigs take their side from the parity of their id, so even ids keep left on
        // every machine without syncing it; custom pigs carry the side in their data.
        _leftSide = definition != null ? leftSide : Def.Id % 2 == 0;
        _size = size;

        // The view id makes the name unique per pig instance in the logs.
        name = $"GuineaPig_{Def.Key}_{photonView.ViewID}";

        var visualObject = new GameObject("Visual");
        visualObject.transform.SetParent(transform, false);
        _visual = visualObject.AddComponent<PigVisual>();
        _visual.Build(Def, size);
        if (TryGetComponent(out CapsuleCollider body))
        {
            // The collider grows with the pig's definition scale and size.
            float bodyScale = Def.Scale * size;
            // With Def.Scale 1.2 and size 1.5, radius, height and centre are each multiplied by
            // 1.8.
            body.radius *= bodyScale; body.height *= bodyScale; body.center *= bodyScale;
        }

        _audio = gameObject.AddComponent<PigAudio>();
        _audio.Setup(Def);

        // Starting the network targets at the spawn pose makes a non-owner hold its place until
        // the first serialized update arrives.
        _yaw = transform.eulerAngles.y;
        _lookYaw = _yaw;
        _summonedAt = Time.time;
        _netPosition = transform.position;
        _netYaw = _yaw;
        _lastPosition = transform.position;

        // The first activity is a short rest of 1..2.5 s; chirping starts 4..10 s in, and the
        // first wish for a cuddle comes 4..8 minutes in.
        StartActivity(PigActivity.Rest, Random.Range(1f, 2.5f));
        _nextChirp = Time.time + Random.Range(4f, 10f);
        _nextCuddle = Time.time + Random.Range(240f, 480f);

        // Only the owner loads remembered trust; other machines receive it from the stream.
        if (photonView.IsMine)
            _trust = PigSummoner.TrustOf(Def);

        Plugin.Log.LogInfo($"{name} spawned (owner: {photonView.Owner?.NickName}, mine: {photonView.IsMine}, synced components: {photonView.ObservedComponents?.Count ?? 0})");
    }

    private void OnEnable() => All.Add(this);
    private void OnDisable() => All.Remove(this);

    private void Update()
    {
        if (!_initialized) return;

        // Only the view's owner simulates; every other machine follows the synced state.
        if (photonView.IsMine)
        {
            SimulateAsOwner(Time.deltaTime);
            CheckJarSnack();
        }
        else
        {
            if (photonView.Owner == null || photonView.Owner.IsInactive)
            {
                // The owner disconnected (crash included).
                Destroy(gameObject);
                return;
            }

            FollowNetworkState(Time.deltaTime);
        }

        // How fast it moved this frame, measured locally on every machine.
        Vector3 displacement = transform.position - _lastPosition;
        displacement.y = 0f;
        // Clamped to 6 m/s; a zero delta time gives 0 instead of a division by zero.
        _visual.Speed = Time.deltaTime > 0f ? Mathf.Min(displacement.magnitude / Time.deltaTime, 6f) : 0f;
        _lastPosition = transform.position;

        _visual.State = State;
        // The head turns to the petter while petting goes on; UpdateJarSnackVisuals may replace
        // this look target later in the frame.
        _visual.LookTarget = IsBeingPetted ? _petterPosition : (Vector3?)null;
        // Purring fades out once no petting signal has arrived for 1.5 s.
        if (!IsBeingPetted && _audio.PurrLevel > 0f)
            SetPurr(0f);
        UpdateVoice();
        // Standing and food it would eat is in someone's hands nearby.
        _visual.Begging = State == PigState.Idle
            && (_foodNearby == FoodVerdict.Edible || _foodNearby == FoodVerdict.Favourite);
        // Runs last, so the jar scene poses override the begging and look target set above.
        UpdateJarSnackVisuals();
    }

    // Soft chirps while going about its business, and begging wheeks while
    // food it would eat is in someone's hands near it.
    private void UpdateVoice()
    {
        // A sleeping pig neither begs nor chirps, and it forgets any food it had seen.
        if (State == PigState.Sleeping)
        {
            _foodNearby = FoodVerdict.NotFood;
            return;
        }

        float now = Time.time;

        if (now >= _nextBegCheck)
        {
            _nextBegCheck = now + 0.5f;
            // Food is searched at most twice a second; in the backpack the pig never begs.
            _foodNearby = State == PigState.InBackpack ? FoodVerdict.NotFood : FoodHeldNearby(out _foodHolder);
        }

        if (_foodNearby == FoodVerdict.Edible || _foodNearby == FoodVerdict.Favourite)
        {
            // No wheek plays over a sound already playing; the timer stays due, so the pig wheeks
            // as soon as it is quiet.
            if (now >= _nextBeg && !_audio.IsTalking)
            {
                _audio.Play(PigSound.Wheek, minInterval: 0f);
                // The favourite is begged for sooner; each beg in a row waits longer.
                float chance = _foodNearby == FoodVerdict.Favourite ? Random.Range(2.5f, 5f) : Random.Range(4f, 8f);
                // The streak multiplier is 1 for the first beg and 1.6 for the second, up to 5.8
                // from the ninth on. For example, an edible item after three begs waits 4..8 s
                // times 2.8, which is 11.2..22.4 s.
                _nextBeg = now + chance * (1f + 0.6f * Mathf.Min(_begStreak, 8));
                _begStreak++;
            }
        }
        else
        {
            // The streak resets as soon as no food it would eat is near.
            _begStreak = 0;

            if (now >= _nextChirp)
            {
                // Quiet while being petted or already talking.
                if (!IsBeingPetted && !_audio.IsTalking)
                    _audio.Play(PigSound.Chirp, 0.6f, 0f);

                // Curiosity 0 stretches the gap to 21..49 s, and curiosity 1 shortens it to 12..28
                // s. The timer advances even when the chirp itself was skipped.
                _nextChirp = now + Random.Range(15f, 35f) * Mathf.Lerp(1.4f, 0.8f, Def.Curiosity);
            }
        }
    }

    // Whose hands within 3.5 m hold food for this pig; the favourite wins
    // over anything merely edible.
    private FoodVerdict FoodHeldNearby(out Character holder)
    {
        holder = null;
        FoodVerdict best = FoodVerdict.NotFood;
        foreach (var character in Character.AllCharacters)
        {
            if (character == null || character.data.dead) continue;
            var item = character.data.currentItem;
            if (item == null) continue;
            // Compared squared against 3.5 m, from the holder's centre to the pig's origin.
            if ((character.Center - transform.position).sqrMagnitude > 3.5f * 3.5f) continue;

            var verdict = FoodRules.Evaluate(item);
            // A favourite ends the search at once; among holders of edible food, the first one
            // found in AllCharacters is kept.
            if (verdict == FoodVerdict.Favourite)
            {
                holder = character;
                return verdict;
            }
            if (verdict == FoodVerdict.Edible && best != FoodVerdict.Edible)
            {
                best = verdict;
                holder = character;
            }
        }
        return best;
    }

    // Riding on the owner's backpack is posed here, after the characters moved.
    private void LateUpdate()
    {
        if (!_initialized) return;

        // Off the pack, the pig is always shown and drops any riding pose.
        if (State != PigState.InBackpack)
        {
            _visual.ClearRiding();
            _visual.SetShown(true);
            return;
        }

        // The owner's own first-person view never shows the pig on their back.
        bool firstPerson = photonView.IsMine && !MainCameraMovement.IsSpectating && !RearView.Active;
        Character owner = OwnerCharacter();
        // The size the seat is claimed with: size 1.3 claims 1, and size 1 claims about 0.77.
        float claim = _size / 1.3f;
        BackpackSeat seat = default;
        // The pig is drawn on the back only when a seat is found on a living owner; otherwise it
        // is hidden but still counts as being in the pack.
        bool riding = !firstPerson && owner != null && !owner.data.dead
            && BackpackSeat.TryGet(owner, claim, out seat);

        if (!photonView.IsMine && !_loggedRemoteRide)
        {
            _loggedRemoteRide = true;
            Plugin.Log.LogInfo($"{name} rides on {(owner != null ? owner.characterName : "an unknown player")}'s back, shown: {riding}");
        }

        if (!riding)
        {
            _visual.SetShown(false);
            return;
        }

        _visual.SetShown(true);

        // Off centre to the pig's side, facing outward from the pack.
        float side = _leftSide ? 1f : -1f;
        // Mostly backward from the pack and partly upward, nudged towards the pig's side before
        // normalizing; the pack's back direction serves as the up vector for LookRotation.
        Vector3 outwardDir = (seat.Up * 0.6f + seat.Back * 0.8f).normalized;
        outwardDir = (outwardDir + seat.Side * (side * JarBackMetres)).normalized;
        Quaternion facing = Quaternion.LookRotation(outwardDir, seat.Back);

        // Just above the top of the pack and off to its side.
        Vector3 standOff = seat.Top
            + seat.Up * (0.02f * claim)
            + seat.Side * (side * 0.1f * claim)
            + seat.Back * (0.02f * claim);
        _visual.SetRidingPose(standOff, facing, 0.62f);

        // Requested every frame while the pig rides and is shown, passing the pig's size on as the
        // claim.
        CarrierBaskets.Request(owner, seat, claim);
    }

    // The character of whoever owns this pig.
    private Character OwnerCharacter()
    {
        // On the owner's machine, the local character is the owner.
        if (photonView.IsMine)
            return Character.localCharacter;

        // The cached character is looked up again when it is destroyed, has no view or belongs to
        // another player, so a rejoined owner is found anew.
        if (_ownerCharacter == null || _ownerCharacter.photonView == null || _ownerCharacter.photonView.Owner != photonView.Owner)
            _ownerCharacter = photonView.Owner != null ? PlayerHandler.GetPlayerCharacter(photonView.Owner) : null;
        return _ownerCharacter;
    }

    private void SimulateAsOwner(float dt)
    {
        Character owner = Character.localCharacter;
        if (owner == null)
        {
            // No character of the owner's on this level: the pig stays in the bag.
            State = PigState.InBackpack;
            return;
        }

        if (_hopTime >= 0f) { UpdateHopArc(owner, dt); return; } // mid-air: nowhere else to be

        // Dead: the pig waits near where the owner was last seen.
        if (owner.data.dead)
        {
            WaitForOwner(dt);
            return;
        }
        // Recorded on every frame the owner is alive, so WaitForOwner knows where to look after a
        // death.
        _ownerLastSeen = owner.Center;

        if (State == PigState.InBackpack)
        {
            // While in the pack, the pig is pinned to the owner's centre, so the synced position
            // follows them and the hop starts close by.
            transform.position = owner.Center;
            UpdateHopOut(owner, dt);
            return;
        }

        // Back into the bag while the owner climbs or is in the air.
        if (OwnerIsBusyClimbing(owner) && !IsBeingPetted)
        {
            State = PigState.InBackpack;
            // Clearing _settledTime and the campfire makes the hop out wait afresh once the owner
            // settles again.
            _settledTime = 0f;
            _campfire = null;
            return;
        }

        // While the owner is airborne, their centre stands in for their feet.
        Vector3 ownerFeet = owner.data.isGrounded ? owner.data.groundPos : owner.Center;
        Vector3 fromOwner = transform.position - ownerFeet;
        float heightDifference = Mathf.Abs(fromOwner.y);
        fromOwner.y = 0f;
        float distance = fromOwner.magnitude;

        // Either the 25 m horizontal or the 7 m vertical limit triggers a catch-up when the owner
        // can't see the pig; beyond 45 m horizontally it happens even in view. For example, a pig
        // 10 m below the owner but in plain sight stays where it is.
        if (distance > TeleportDistance || heightDifference > TeleportHeight)
        {
            // Far and unseen, it catches up; far beyond that, even when seen.
            if (!IsSeenByOwner() || distance > ForceTeleportDistance)
            {
                CatchUpFromBehind(owner, ownerFeet);
                return;
            }
        }

        // Set only after the catch-up check, so a frame that teleports keeps the previous
        // distance.
        OwnerDistance = distance;

        // The jar scene and social scenes take over the whole frame unless petting interrupts
        // them.
        if (_activity == PigActivity.JarSnack && !IsBeingPetted)
        {
            UpdateJarSnackOwner(dt);
            ApplyRotation();
            return;
        }

        // Social: position and facing are driven from outside for the duration.
        if (_activity == PigActivity.Social && !IsBeingPetted)
        {
            // SocialWalk sets _socialMoved; if no walk happened since the last frame, a walking
            // state drops back to idle.
            if (!_socialMoved && State is PigState.Walk or PigState.Run)
                State = PigState.Idle;
            _socialMoved = false;
            ApplyRotation();
            return;
        }

        // ChooseActivity may change _activity and _target; the switch below acts on the result in
        // the same frame.
        ChooseActivity(owner, ownerFeet, fromOwner, distance, dt);

        bool lying = State is PigState.Lying or PigState.Sleeping;
        bool walking = _activity is PigActivity.Wander or PigActivity.Follow or PigActivity.StepAside or PigActivity.Investigate or PigActivity.Cuddle or PigActivity.Beg;
        // Activities that walk first make a lying pig stand up, and then it waits 1.3 s before its
        // first step.
        if (lying && walking)
        {
            // Getting up takes a moment before it walks.
            State = PigState.Idle;
            _standUpUntil = Time.time + 1.3f;
            lying = false;
        }

        bool moved = false;
        switch (_activity)
        {
            // A lying pig stays put while petted; otherwise it turns to the petter at 240 degrees
            // a second.
            case PigActivity.BeingPetted:
                if (!lying) FaceTowards(_petterPosition, 240f, dt);
                break;
            case PigActivity.Rest:
                Rest(owner, dt);
                break;
            case PigActivity.Beg:
                // Begging walks to the target at 1.3 times walking pace and, once within 0.2 m,
                // turns to watch the holder.
                Vector3 toHolder = _target - transform.position;
                toHolder.y = 0f;
                if (toHolder.magnitude > 0.2f && Time.time >= _standUpUntil)
                    moved = MoveTowards(_target, WalkSpeed * 1.3f * Def.SpeedMultiplier, run: false, dt, 0.15f);
                else if (_foodHolder != null)
                    FaceTowards(_foodHolder.Center, 240f, dt);
                break;
            case PigActivity.Investigate:
            case PigActivity.Cuddle:
                // Investigate and Cuddle walk to the target until within 0.2 m, where Arrive plays
                // the gesture; after that, the pig only turns towards the sniffed thing or the
                // owner.
                if (!_arrived)
                {
                    Vector3 toTarget = _target - transform.position;
                    toTarget.y = 0f;
                    if (toTarget.magnitude < 0.2f)
                        Arrive();
                    else if (Time.time >= _standUpUntil)
                        moved = MoveTowards(_target, WalkSpeed * Def.SpeedMultiplier, run: false, dt, 0.15f);
                }
                else
                {
                    FaceTowards(_activity == PigActivity.Cuddle ? owner.Center : _sniffTarget, 220f, dt);
                }
                break;
            default:
                // Wander, Follow, StepAside and JarSnack fall through here; only Follow may run.
                if (Time.time >= _standUpUntil)
                    moved = MoveTowards(_target, MoveSpeed(owner, distance), ShouldRun(distance), dt);
                break;
        }

        // A frame with no step leaves no walking state behind, so the visual never walks on the
        // spot.
        if (!moved && State is PigState.Walk or PigState.Run)
            State = PigState.Idle;

        ApplyRotation();
    }

    // While the owner is dead: hop out of the bag if still in it, then rest
    // and look towards where the owner was last seen.
    private void WaitForOwner(float dt)
    {
        OwnerDistance = float.PositiveInfinity;

        if (State == PigState.InBackpack)
        {
            // About a third of a metre sideways from the pig's facing, with the sign set by
            // _leftSide. If that spot has no ground or is too steep, the pig stays in the bag and
            // tries again next frame.
            float side = _leftSide ? 0.35f : -0.35f;
            Vector3 beside = transform.position + Vector3.Cross(Vector3.up, transform.forward).normalized * side;
            if (TryGround(beside, out Vector3 landing, out Vector3 landingNormal) && landingNormal.y >= MinGroundNormalY)
                StartHopArc(transform.position, landing);
            return;
        }

        if (IsBeingPetted)
        {
            if (!(State is PigState.Lying or PigState.Sleeping))
                FaceTowards(_petterPosition, 240f, dt);
            ApplyRotation();
            return;
        }

        // An endless rest; ChooseActivity isn't called while the owner is dead, so nothing else
        // replaces it.
        if (_activity != PigActivity.Rest)
            StartActivity(PigActivity.Rest, float.PositiveInfinity);
        if (State is PigState.Walk or PigState.Run)
            State = PigState.Idle;

        _restTime += dt;
        // Same lie-down rule as Rest, but with no nap timer and no sleep roll, so the pig stays
        // lying.
        if (State == PigState.Idle && _restTime > Def.LieDownAfter && Time.time >= _standUpUntil)
        {
            State = PigState.Lying;
            _lyingTime = 0f;
        }

        if (State == PigState.Idle)
            LookAround(_ownerLastSeen, dt);

        ApplyRotation();
    }

    private void ChooseActivity(Character owner, Vector3 ownerFeet, Vector3 fromOwner, float distance, float dt)
    {
        // Petting overrides everything else; the first frame after it ends turns into a rest of
        // 1..3 s.
        if (IsBeingPetted)
        {
            _activity = PigActivity.BeingPetted;
            return;
        }
        if (_activity == PigActivity.BeingPetted)
            StartActivity(PigActivity.Rest, Random.Range(1f, 3f));

        // When the campfire behaviour is active, it decides the target and activity on its own.
        if (UpdateCampfire(owner, dt))
            return;

        // Following starts past Def.FollowStartDistance and re-aims every frame until the pig is
        // within FollowStopDistance + 0.25 m; its 30 s timer is never checked, because this branch
        // returns first.
        if (distance > Def.FollowStartDistance && _activity != PigActivity.Follow)
            StartActivity(PigActivity.Follow, 30f);

        if (_activity == PigActivity.Follow)
        {
            Vector3 away = distance > 0.01f ? fromOwner / distance : RandomFlatDirection();
            // The target sits FollowStopDistance out from the owner along the line the pig comes
            // from, shifted 0.4 m to the pig's side, so it stops short on its own side rather than
            // at the owner's feet.
            _target = ownerFeet + away * Def.FollowStopDistance + SideOffset(away);
            if (distance <= Def.FollowStopDistance + 0.25f)
                StartActivity(PigActivity.Rest, Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));
            return;
        }

        // Begging can only take over from resting, wandering or begging itself. It refreshes its 2
        // s timer each frame, and once the food is gone the next branch ends the beg straight
        // away.
        bool begging = _foodHolder != null
            && (_foodNearby is FoodVerdict.Edible or FoodVerdict.Favourite)
            && (_activity is PigActivity.Rest or PigActivity.Wander or PigActivity.Beg);
        if (begging)
        {
            // Up to a short step from the holder's feet.
            Vector3 holderFeet = _foodHolder.data.isGrounded ? _foodHolder.data.groundPos : _foodHolder.Center;
            Vector3 fromHolder = transform.position - holderFeet;
            fromHolder.y = 0f;
            if (_activity != PigActivity.Beg)
                StartActivity(PigActivity.Beg, 2f);
            else
                _activityUntil = Time.time + 2f;
            // Farther than 0.95 m, the target is 0.75 m from the holder's feet on the pig's side;
            // nearer than that, the pig stays where it is.
            _target = fromHolder.magnitude > 0.95f ? holderFeet + fromHolder.normalized * 0.75f : transform.position;
            return;
        }

        if (_activity == PigActivity.Beg)
            StartActivity(PigActivity.Rest, Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));

        // Too close to the owner: step aside.
        if (distance < Def.PersonalSpace * 0.7f
            && !(_activity is PigActivity.StepAside or PigActivity.Cuddle or PigActivity.Beg))
        {
            Vector3 away = distance > 0.05f ? fromOwner / distance : RandomFlatDirection();
            _target = ownerFeet + away * (Def.PersonalSpace + 0.4f);
            StartActivity(PigActivity.StepAside, 1.5f);
            return;
        }

        // Resting on top of another pig: make room.
        foreach (GuineaPig other in All)
        {
            if (other == this || other == null) continue;

            Vector3 apart = transform.position - other.transform.position;
            apart.y = 0f;
            // Only a standing pig at rest moves, 0.5 m straight away from the other pig; lying
            // pigs may stay close together.
            if (apart.sqrMagnitude < PigSpacing * PigSpacing && _activity == PigActivity.Rest
                && !(State is PigState.Lying or PigState.Sleeping))
            {
                _target = transform.position + (apart.sqrMagnitude > 0.0001f ? apart.normalized : RandomFlatDirection()) * 0.5f;
                StartActivity(PigActivity.StepAside, 1f);
                return;
            }
        }

        // Everything below runs only once the current activity's time is up.
        if (Time.time < _activityUntil)
            return;

        // A napping pig has its activity extended to the nap's end instead of choosing anew.
        if ((State is PigState.Lying or PigState.Sleeping) && Time.time < _napUntil)
        {
            _activityUntil = _napUntil;
            return;
        }

        // A cuddle needs a rest, a due cuddle timer and a successful Affection roll. Otherwise a
        // Curiosity roll chooses between a sniff trip and a wander, and if both fail the pig rests
        // again.
        if (_activity == PigActivity.Rest && Time.time >= _nextCuddle && Random.value < Def.Affection
            && TryStartCuddle(owner, ownerFeet, fromOwner, distance))
            return;

        if (_activity == PigActivity.Rest && Random.value < Def.Curiosity)
        {
            if (Time.time >= _nextSniffTrip && Random.value < Def.Inquisitiveness && TryStartInvestigating(ownerFeet))
                return;

            // The wander gets 6 s to reach its point; reaching it turns into a rest in
            // MoveTowards.
            _target = PickWanderPoint(ownerFeet);
            StartActivity(PigActivity.Wander, 6f);
            return;
        }

        StartActivity(PigActivity.Rest, Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));
    }

    // The bag empties while the owner climbs, is passed out, or has been in
    // the air for a while.
    private static bool OwnerIsBusyClimbing(Character owner)
    {
        CharacterData d = owner.data;
        // Passing out also counts as busy, as does spending over 1.2 s off the ground.
        return d.isClimbing || d.isRopeClimbing || d.isVineClimbing
            || d.passedOut
            || (!d.isGrounded && d.sinceGrounded > 1.2f);
    }

    // Beside the owner on the pig's own side, so two pigs don't overlap.
    private Vector3 SideOffset(Vector3 away)
    {
        // Cross(up, away) lies flat and perpendicular to the owner line; _leftSide picks which way
        // the 0.4 m offset goes.
        Vector3 sideways = Vector3.Cross(Vector3.up, away);
        return sideways * (_leftSide ? 0.4f : -0.4f);
    }

    // A walkable spot around the owner, outside their personal space.
    private Vector3 PickWanderPoint(Vector3 ownerFeet)
    {
        // Six random tries inside Def.WanderRadius; points inside PersonalSpace, or with missing
        // or steep ground, are rejected.
        for (int i = 0; i < 6; i++)
        {
            Vector2 flat = Random.insideUnitCircle * Def.WanderRadius;
            Vector3 candidate = ownerFeet + new Vector3(flat.x, 0f, flat.y);
            Vector3 fromOwner = candidate - ownerFeet;
            if (fromOwner.magnitude < Def.PersonalSpace)
                continue;
            if (TryGround(candidate, out Vector3 point, out Vector3 normal) && normal.y >= MinGroundNormalY)
                return point;
        }
        // Nothing clear: hold still.
        return transform.position;
    }

    private static Vector3 RandomFlatDirection()
    {
        // insideUnitCircle can return zero, whose normalized form is zero too; forward is used in
        // that case.
        Vector2 flat = Random.insideUnitCircle.normalized;
        return flat.sqrMagnitude > 0.5f ? new Vector3(flat.x, 0f, flat.y) : Vector3.forward;
    }

    private void StartActivity(PigActivity activity, float seconds)
    {
        // Staying at rest keeps counting the rest time; anything else starts it over.
        if (activity != PigActivity.Rest || _activity != PigActivity.Rest)
            _restTime = 0f;

        _activity = activity;
        _activityUntil = Time.time + seconds;
        _stuckTime = 0f;
        _arrived = false;
        // Each new activity also picks a fresh idle heading within 70 degrees of the current one.
        _lookYaw = _yaw + Random.Range(-70f, 70f);
    }

    private bool ShouldRun(float distanceToOwner) =>
        _activity == PigActivity.Follow && distanceToOwner > RunDistance;

    // Walking pace, or when running a pace that keeps up with the owner's
    // velocity and grows with the distance, capped.
    private float MoveSpeed(Character owner, float distanceToOwner)
    {
        bool run = ShouldRun(distanceToOwner);
        float baseSpeed = (run ? RunSpeed : WalkSpeed) * Def.SpeedMultiplier;
        if (!run)
            return baseSpeed;

        Vector3 ownerVelocity = owner.data.avarageVelocity;
        ownerVelocity.y = 0f;
        // Example: with a speed multiplier of 1 at 11 m, the owner moving at 4 m/s gives max(3.2,
        // 5.3, 3.3) = 5.3 under the 9 cap. InverseLerp(7, 15, 11) is 0.5, so the pace is 4.25 m/s,
        // and it reaches the full chase speed at 15 m.
        float chase = Mathf.Min(Mathf.Max(baseSpeed, ownerVelocity.magnitude * 1.2f + 0.5f, distanceToOwner * 0.3f), MaxCatchUpSpeed);
        return Mathf.Lerp(baseSpeed, chase, Mathf.InverseLerp(RunDistance, RunDistance + 8f, distanceToOwner));
    }

    private bool MoveTowards(Vector3 target, float speed, bool run, float dt, float arriveDistance = 0.15f)
    {
        Vector3 toTarget = target - transform.position;
        toTarget.y = 0f;
        float distance = toTarget.magnitude;

        // Arrival returns false, so callers treat the frame as one without movement.
        if (distance < arriveDistance)
        {
            // A wander or a step aside that reaches its spot ends in a rest.
            if (_activity is PigActivity.Wander or PigActivity.StepAside)
                StartActivity(PigActivity.Rest, Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));
            return false;
        }

        Vector3 direction = toTarget / distance;
        // Capped at the remaining distance, so a single frame never overshoots the target.
        Vector3 step = direction * Mathf.Min(speed * dt, distance);
        Vector3 next = transform.position + step;

        // The step is taken only onto ground that TryGround finds, not too steep and within
        // MaxStepHeight of the current height; the pig snaps onto that ground point.
        if (TryGround(next, out Vector3 onGround, out Vector3 normal)
            && normal.y >= MinGroundNormalY
            && Mathf.Abs(onGround.y - transform.position.y) <= MaxStepHeight)
        {
            transform.position = onGround;
            _stuckTime = 0f;
        }
        else
        {
            _stuckTime += dt;
            // After 2.5 s blocked, a following pig catches up from behind if unseen, or after 6.25
            // s even if seen; any other activity gives up into a rest of 1..3 s.
            if (_stuckTime > StuckGiveUpSeconds)
            {
                // Following catches up from behind the owner when unseen or
                // stuck for long; everything else gives up and rests.
                Character owner = Character.localCharacter;
                if (_activity == PigActivity.Follow && owner != null)
                {
                    if (!IsSeenByOwner() || _stuckTime > StuckGiveUpSeconds * 2.5f)
                        CatchUpFromBehind(owner, owner.data.isGrounded ? owner.data.groundPos : owner.Center);
                }
                else
                {
                    StartActivity(PigActivity.Rest, Random.Range(1f, 3f));
                }
            }
        }

        // The walking state is set even on a blocked frame, so the legs keep moving while the pig
        // pushes against an obstacle, and the method reports movement.
        State = run ? PigState.Run : PigState.Walk;
        Quaternion desired = Quaternion.LookRotation(direction);
        // Turns towards the walking direction at no more than 400 degrees a second.
        _yaw = Mathf.MoveTowardsAngle(_yaw, desired.eulerAngles.y, 400f * dt);
        return true;
    }

    private void Arrive()
    {
        _arrived = true;
        State = PigState.Idle;

        // An investigation ends 3.2 s after arrival and a cuddle after 10 s; then ChooseActivity
        // picks anew.
        if (_activity == PigActivity.Investigate)
        {
            // Nose down, one sniff.
            Gesture(PigGesture.Sniff, 2.6f);
            _activityUntil = Time.time + RunSpeed;
        }
        else
        {
            // Looks up at the owner for a while, then goes back to business.
            Gesture(PigGesture.LookUp, 9f);
            _activityUntil = Time.time + 10f;
            PigSummoner.ShowMessage(Lang.ForPig(Def, "msg.wants_cuddle"));
        }
    }

    // A cuddle only starts while the owner stands still and is near.
    private bool TryStartCuddle(Character owner, Vector3 ownerFeet, Vector3 fromOwner, float distance)
    {
        Vector3 velocity = owner.data.avarageVelocity;
        velocity.y = 0f;
        if (velocity.magnitude > 0.5f || distance > RunDistance)
            return false;

        Vector3 side = distance > 0.05f ? fromOwner / distance : RandomFlatDirection();
        // The lap spot is 0.85 m from the owner's feet towards the pig and within 0.5 m of their
        // height.
        if (!TryGround(ownerFeet + side * 0.85f, out Vector3 lap, out Vector3 normal)
            || normal.y < MinGroundNormalY
            || Mathf.Abs(lap.y - ownerFeet.y) > MaxStepHeight + 0.05f)
            return false;

        _target = lap;
        StartActivity(PigActivity.Cuddle, 14f);
        // The next cuddle wish comes 6..12 minutes later; a failed attempt leaves the timer due,
        // so it is tried again at the next rest.
        _nextCuddle = Time.time + Random.Range(360f, 720f);
        return true;
    }

    // Something lying on the ground near the owner and the pig: an item or a
    // bag. The pig walks to it only if the spot beside it is standable.
    private bool TryStartInvestigating(Vector3 ownerFeet)
    {
        // The next trip is scheduled even when no candidate is found, so a failed search also
        // waits 25..60 s.
        _nextSniffTrip = Time.time + Random.Range(25f, 60f);

        float reach = Def.WanderRadius * 1.5f;

        List<(Vector3 Point, float Approach, Object Thing)> candidates = new();

        void Consider(Object thing, Vector3 position, float approach)
        {
            if (thing == _lastSniffed) return; // not the same one again

            Vector3 toThing = position - ownerFeet;
            Vector3 toThingFlat = position - transform.position;
            toThing.y = 0f;
            toThingFlat.y = 0f;
            // Candidates must lie within 1.5 wander radii of the owner and within 10 m of the pig,
            // both measured flat.
            if (toThing.magnitude < reach && toThingFlat.magnitude < 10f)
                candidates.Add((position, approach, thing));
        }

        // Items lying on the ground only.
        foreach (Item item in Item.ALL_ITEMS)
        {
            if (item == null || item.itemState != ItemState.Ground) continue;
            // The pig stops 0.35 m short of an item and 0.75 m short of a bag.
            Consider(item, item.transform.position, 0.35f);
        }
        foreach (Luggage bag in Luggage.ALL_LUGGAGE)
        {
            if (bag == null) continue;
            Consider(bag, bag.transform.position, 0.75f);
        }

        if (candidates.Count == 0) return false;

        // One candidate is picked at random; if its approach spot is unfit, the trip is dropped
        // rather than another candidate tried.
        var pick = candidates[Random.Range(0, candidates.Count)];
        Vector3 thingPosition = pick.Point;

        // Stop a short way short of it, on the side the pig is coming from.
        Vector3 approachSide = transform.position - thingPosition;
        approachSide.y = 0f;
        approachSide = approachSide.sqrMagnitude > 0.01f ? approachSide.normalized : RandomFlatDirection();

        // The standing spot must have ground and be within 0.6 m of the thing's height.
        if (!TryGround(thingPosition + approachSide * pick.Approach, out Vector3 spot, out Vector3 normal)
            || normal.y < MinGroundNormalY
            || Mathf.Abs(spot.y - thingPosition.y) > 0.6f)
            return false;

        _target = spot;
        _sniffTarget = thingPosition;
        _lastSniffed = pick.Thing;
        StartActivity(PigActivity.Investigate, 12f);
        return true;
    }

    private void Rest(Character owner, float dt)
    {
        _restTime += dt;

        switch (State)
        {
            case PigState.Idle:
                // Near a campfire, the pig lies down after 1.5 s of rest instead of
                // Def.LieDownAfter, naps for 2..4 minutes and falls asleep on an 85% roll.
                if (_restTime > (_campfire != null ? PettingSignalTimeout : Def.LieDownAfter) && Time.time >= _standUpUntil)
                {
                    State = PigState.Lying;
                    _lyingTime = 0f;
                    _sleepRolled = false;
                    _napUntil = Time.time + (_campfire != null ? Random.Range(120f, 240f) : Random.Range(Def.NapSeconds.x, Def.NapSeconds.y));
                    // The nap holds the activity, so ChooseActivity won't move the pig until the
                    // nap ends.
                    _activityUntil = Mathf.Max(_activityUntil, _napUntil);
                }
                break;

            case PigState.Lying:
                _lyingTime += dt;
                // Sleep is rolled once, SleepAfter seconds into lying; a lost roll leaves the pig
                // lying until the nap ends.
                if (!_sleepRolled && _lyingTime > Def.SleepAfter)
                {
                    _sleepRolled = true;
                    if (Random.value < (_campfire != null ? 0.85f : Def.SleepChance))
                        State = PigState.Sleeping;
                }
                break;
        }

        // At a campfire it faces the fire.
        if (_campfire != null)
            FaceTowards(_campfire.transform.position, 90f, dt);
        else if (State == PigState.Idle)
            LookAround(owner.Center, dt);
    }

    private void LookAround(Vector3 owner, float dt)
    {
        // Now and then glance at the owner or somewhere off to the side.
        if (Random.value < dt * 0.25f)
        {
            Vector3 toOwner = owner - transform.position;
            toOwner.y = 0f;
            _lookYaw = Random.value < 0.5f && toOwner.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(toOwner).eulerAngles.y
                : _yaw + Random.Range(-80f, 80f);
        }

        // Turning towards the chosen heading is slow, 70 degrees a second.
        _yaw = Mathf.MoveTowardsAngle(_yaw, _lookYaw, 70f * dt);
    }

    private void FaceTowards(Vector3 point, float degreesPerSecond, float dt)
    {
        Vector3 toPoint = point - transform.position;
        toPoint.y = 0f;
        // Points within 0.1 m flat are ignored, which avoids a LookRotation of a near-zero vector.
        if (toPoint.sqrMagnitude > 0.01f)
            _yaw = Mathf.MoveTowardsAngle(_yaw, Quaternion.LookRotation(toPoint).eulerAngles.y, degreesPerSecond * dt);
    }

    // Non-owners: no simulation, just follow the synced state. Jumps
    // straight to the synced spot when far off, eases towards it otherwise.
    private void FollowNetworkState(float dt)
    {
        // More than 5 m off (25 is the squared distance), it snaps. Otherwise it closes a share of
        // the gap that doesn't depend on frame rate, about 18% per frame at 60 fps.
        if ((transform.position - _netPosition).sqrMagnitude > 25f)
            transform.position = _netPosition;
        else
            transform.position = Vector3.Lerp(transform.position, _netPosition, 1f - Mathf.Exp(-12f * dt));
        _yaw = Mathf.LerpAngle(_yaw, _netYaw, 1f - Mathf.Exp(-10f * dt));
        ApplyRotation();
    }

    // Leans partly onto the slope of the ground beneath the pig.
    private void ApplyRotation()
    {
        Quaternion rotation = Quaternion.Euler(0f, _yaw, 0f);

        // No tilt in the pack; on the ground, 60% of the slope is applied on top of the yaw.
        if (State != PigState.InBackpack
            && TryGround(transform.position, out _, out Vector3 normal))
        {
            rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, normal), 0.6f) * rotation;
        }

        // The final rotation is eased as well, so changes of slope don't jerk the body.
        transform.rotation = Quaternion.Slerp(transform.rotation, rotation, 1f - Mathf.Exp(-14f * Time.deltaTime));
    }

    // Off the bag once the owner has settled on flat ground, or sooner near
    // a lit campfire.
    private void UpdateHopOut(Character owner, float dt)
    {
        CharacterData data = owner.data;
        // Settled means not busy climbing, grounded and slower than 2.5 m/s; any unsettled frame
        // restarts the count.
        bool settled = !OwnerIsBusyClimbing(owner) && data.isGrounded && data.avarageVelocity.magnitude < 2.5f;
        _settledTime = settled ? _settledTime + dt : 0f;

        Campfire fire = NearestLitCampfire(owner.Center, 12f);
        bool flatGround = data.groundNormal.y > 0.8f;
        // Within 12 m of a lit fire, the pig hops after 1 s plus HopOutDelay on any slope.
        // Elsewhere it waits 3 s plus HopOutDelay and needs a ground normal y above 0.8, a slope
        // under about 37 degrees.
        float wait = (fire != null ? 1f : 3f) + Def.HopOutDelay;
        if (_settledTime >= wait && (fire != null || flatGround))
            HopOut(owner, fire);
    }

    private void HopOut(Character owner, Campfire fire)
    {
        Vector3 landing;
        if (fire != null)
        {
            // Hopping out at a fire also claims the fire, so the campfire behaviour on the ground
            // heads for the same spot.
            ChooseCampfireSpot(owner, fire);
            landing = _campfireSpot;
        }
        else
        {
            landing = LandingBesideOwner(owner);
        }

        // The hop starts from the top of the pack seat when one is found, and from the owner's
        // centre otherwise.
        Vector3 from = BackpackSeat.TryGet(owner, _size / 1.3f, out BackpackSeat seat) ? seat.Top : owner.Center;
        StartHopArc(from, landing);
        _settledTime = 0f;
        // The hop's bounce and chirp play on every machine.
        photonView.RPC("RPC_React", RpcTarget.All, (byte)Reaction.HopOut);
    }

    private void StartHopArc(Vector3 from, Vector3 to)
    {
        _hopFrom = from;
        _hopTo = to;
        _hopTime = 0f;
        // Example: a 1 m hop takes 0.47 s; a 5 m hop would be 0.95 s and is capped at 0.8 s; a
        // zero-length hop is raised to 0.4 s.
        _hopDuration = Mathf.Clamp(0.35f + Vector3.Distance(from, to) * 0.12f, 0.4f, 0.8f);
        transform.position = from;
        // Setting _lastPosition too avoids a speed spike from the jump to the start point.
        _lastPosition = from;
        State = PigState.Idle;

        Vector3 flat = to - from;
        flat.y = 0f;
        if (flat.sqrMagnitude > 0.01f)
            _yaw = Quaternion.LookRotation(flat).eulerAngles.y;
    }

    private void UpdateHopArc(Character owner, float dt)
    {
        _hopTime += dt;
        float t = Mathf.Clamp01(_hopTime / _hopDuration);
        // A straight path plus a parabola that peaks 0.3 m above the line at mid-hop.
        transform.position = Vector3.Lerp(_hopFrom, _hopTo, t) + Vector3.up * (1.2f * t * (1f - t));
        ApplyRotation();

        if (t >= 1f)
        {
            _hopTime = -1f;
            // Landing sets the pig on the ground at the target and rests it for 1..3 s; a pig with
            // curiosity under 0.4 sniffs as well.
            PlaceNear(_hopTo, owner);
            if (Def.Curiosity < 0.4f)
                Gesture(PigGesture.Sniff, 2f);
        }
    }

    // A standable spot behind and to the pig's side of the owner.
    private Vector3 LandingBesideOwner(Character owner)
    {
        Vector3 feet = owner.data.groundPos;
        Vector3 behind = -OwnerLookFlat(owner);
        Vector3 side = Vector3.Cross(Vector3.up, behind) * (_leftSide ? 1f : -1f);

        // Tried in order: behind and to the side, beside, farther behind, then the other side.
        // Each spot must be standable and within 0.5 m of the owner's height.
        foreach (Vector3 offset in new[] { behind * 0.6f + side * 1f, side * 1.2f, behind * 1.2f + side * 0.4f, -side * 1f })
        {
            if (TryGround(feet + offset, out Vector3 spot, out Vector3 normal)
                && normal.y >= MinGroundNormalY
                && Mathf.Abs(spot.y - feet.y) < 0.5f)
                return spot;
        }
        // If none fits, the pig lands in a random flat direction at follow stop distance, with no
        // ground check here; PlaceNear grounds it on landing.
        return feet + RandomFlatDirection() * Def.FollowStopDistance;
    }

    // Lost: reappears behind the owner and goes on following.
    private void CatchUpFromBehind(Character owner, Vector3 ownerFeet)
    {
        Vector3 behind = -OwnerLookFlat(owner);
        Vector3 side = Vector3.Cross(Vector3.up, behind) * (_leftSide ? 1f : -1f);

        // Six spots, from 6 m behind inwards and out to both sides, accepted within 1.2 m of the
        // owner's height; the first that fits wins and the pig goes on following.
        foreach (Vector3 offset in new[] { behind * 6f + side, behind * 4.5f - side * 1.5f, behind * 3f + side * 2.5f, side * 3f, -side * 3f, behind * 2f })
        {
            if (TryGround(ownerFeet + offset, out Vector3 spot, out Vector3 normal)
                && normal.y >= MinGroundNormalY
                && Mathf.Abs(spot.y - ownerFeet.y) < 1.2f)
            {
                transform.position = spot;
                _lastPosition = spot;
                State = PigState.Idle;
                StartActivity(PigActivity.Follow, 30f);
                Plugin.Verbose(Def.Key + " caught up from behind");
                return;
            }
        }

        // If none fit, PlaceNear sets the pig down behind the owner, or at the owner when that
        // point has no ground.
        PlaceNear(ownerFeet + behind * Def.FollowStopDistance, owner);
    }

    private static Vector3 OwnerLookFlat(Character owner)
    {
        // Falls back to the body's forward when the flat look direction is near zero, and to world
        // forward if that is flat-zero too.
        Vector3 look = owner.data.lookDirection_Flat;
        look.y = 0f;
        if (look.sqrMagnitude < 0.01f)
            look = owner.transform.forward;
        look.y = 0f;
        return look.sqrMagnitude > 0.01f ? look.normalized : Vector3.forward;
    }

    // In the main camera's view, within 80 m, with no ground in between.
    private bool IsSeenByOwner()
    {
        Camera camera = MainCamera.instance != null ? MainCamera.instance.cam : null;
        if (camera == null)
            return false;

        Vector3 center = _visual != null ? _visual.Center : transform.position;
        Vector3 viewport = camera.WorldToViewportPoint(center);

        // Points up to 5% outside the frame still count as seen; points behind the camera or over
        // 80 m deep do not.
        if (viewport.z <= 0f || viewport.z > 80f
            || viewport.x < -0.05f || viewport.x > 1.05f
            || viewport.y < -0.05f || viewport.y > 1.05f)
            return false;

        // Any collider on the ground mask between the camera and the pig hides it.
        return !Physics.Linecast(camera.transform.position, center, GroundMask, QueryTriggerInteraction.Ignore);
    }

    // Near a lit campfire with the owner settled, the pig walks to a spot
    // beside the fire and rests there until the owner leaves or it goes out.
    private bool UpdateCampfire(Character owner, float dt)
    {
        if (_campfire != null)
        {
            // The fire is kept while it burns and the owner stays within 9 m; once it is dropped,
            // ChooseActivity resumes its ordinary choice in the same frame.
            bool owned = (owner.Center - _campfire.transform.position).sqrMagnitude < 9f * 9f;
            if (!_campfire.Lit || !owned)
            {
                _campfire = null;
                return false;
            }
        }
        else
        {
            // A new fire must be within 6 m of the owner, and the owner must stay grounded and
            // under 1 m/s for 2 s plus HopOutDelay.
            Campfire near = NearestLitCampfire(owner.Center, 6f);
            bool settled = owner.data.isGrounded && owner.data.avarageVelocity.magnitude < 1f;
            _settledTime = near != null && settled ? _settledTime + dt : 0f;
            if (near == null || _settledTime < 2f + Def.HopOutDelay)
                return false;

            ChooseCampfireSpot(owner, near);
        }

        Vector3 offset = _campfireSpot - transform.position;
        offset.y = 0f;
        // Within 0.35 m of the spot, the pig rests almost indefinitely at 9999 s. Outside it, the
        // pig wanders there, restarting the activity only when the target differs.
        if (offset.sqrMagnitude <= 0.35f * 0.35f)
        {
            if (_activity != PigActivity.Rest)
                StartActivity(PigActivity.Rest, 9999f);
        }
        else if (_activity != PigActivity.Wander || (_target - _campfireSpot).sqrMagnitude > 0.01f)
        {
            _target = _campfireSpot;
            StartActivity(PigActivity.Wander, 10f);
        }
        // True means the campfire made this frame's choice.
        return true;
    }

    // A spot a little over a metre from the fire, turned off the owner's
    // line towards the pig's own side.
    private void ChooseCampfireSpot(Character owner, Campfire campfire)
    {
        _campfire = campfire;

        Vector3 fire = campfire.transform.position;
        Vector3 awayFromOwner = owner.Center - fire;
        awayFromOwner.y = 0f;
        // If the owner stands on the fire, forward is used as the reference direction.
        if (awayFromOwner.sqrMagnitude < 0.01f) awayFromOwner = Vector3.forward;

        float side = _leftSide ? 1f : -1f;
        // The spot lies 35..70 degrees off the owner's line, turned one way or the other by
        // _leftSide, and 1..1.35 m from the fire; without ground under it, the raw point is kept.
        Vector3 wanted = Quaternion.Euler(0f, side * Random.Range(35f, 70f), 0f) * awayFromOwner.normalized;
        Vector3 ideal = fire + wanted * Random.Range(1f, 1.35f);
        _campfireSpot = TryGround(ideal, out Vector3 onGround, out _) ? onGround : ideal;
    }

    private static Campfire NearestLitCampfire(Vector3 from, float radius)
    {
        Campfire nearest = null;
        // The search starts at the squared radius, so only fires inside it can win; the nearest
        // lit one is returned, or null if there is none.
        float best = radius * radius;
        foreach (Campfire campfire in Campfire.ALL_CAMPFIRES)
        {
            if (campfire == null || !campfire.Lit) continue;

            float distance = (campfire.transform.position - from).sqrMagnitude;
            if (distance < best)
            {
                nearest = campfire;
                best = distance;
            }
        }
        return nearest;
    }

    // Sets the pig down on the ground at the point, or failing that at the
    // owner, and lets it rest.
    private void PlaceNear(Vector3 point, Character owner)
    {
        Vector3 spot;
        // Fallbacks in order: ground under the point, the bare point if the owner is dead, ground
        // under the owner, then the owner's centre.
        if (TryGround(point, out Vector3 onGround, out _))
            spot = onGround;
        else if (owner.data.dead)
            spot = point;
        else if (TryGround(owner.Center, out onGround, out _))
            spot = onGround;
        else
            spot = owner.Center;

        transform.position = spot;
        _lastPosition = spot;
        State = PigState.Idle;
        StartActivity(PigActivity.Rest, Random.Range(1f, 3f));
    }

    // Ground below the point: a downward ray from 1.2 m above, 4 m long.
    private static bool TryGround(Vector3 around, out Vector3 point, out Vector3 normal)
    {
        // Casting from 1.2 m above over 4 m finds ground up to 2.8 m below the point. A miss
        // returns the point itself, an upward normal and false.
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

    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        // The owner writes position, yaw, the state as a byte and trust as a byte; readers take
        // them in the same order, so the writes and reads must stay matched.
        if (stream.IsWriting)
        {
            stream.SendNext(transform.position);
            stream.SendNext(_yaw);
            stream.SendNext((byte)State);
            // Trust travels in steps of 1/255: 0.5 becomes 128 and arrives as about 0.502.
            stream.SendNext((byte)Mathf.RoundToInt(Mathf.Clamp01(_trust) * 255f));
        }
        else
        {
            _netPosition = (Vector3)stream.ReceiveNext();
            _netYaw = (float)stream.ReceiveNext();
            var received = (PigState)(byte)stream.ReceiveNext();

            // Coming off the backpack: jump straight to the landing spot
            // rather than easing across the gap.
            if (State == PigState.InBackpack && received != PigState.InBackpack)
                transform.position = _lastPosition = _netPosition;

            State = received;
            // Remote trust is only shown and reported; GainTrust never changes it away from the
            // owner's machine.
            _trust = (byte)stream.ReceiveNext() / 255f;
        }
    }

    public void React(Reaction reaction)
    {
        // Broadcast to all, so the sender plays the reaction through the same RPC path as everyone
        // else.
        photonView.RPC("RPC_React", RpcTarget.All, (byte)reaction);
    }

    internal void Gesture(PigGesture gesture, float seconds)
    {
        // Gestures are broadcast; the seconds value sets how long the visual holds them.
        photonView.RPC("RPC_Gesture", RpcTarget.All, (byte)gesture, seconds);
    }

    [PunRPC]
    private void RPC_Gesture(byte gesture, float seconds)
    {
        if (!_initialized) return;

        var kind = (PigGesture)gesture;
        _visual.Gesture(kind, seconds);
        // Only Chatter, RumbleStrut and LookUp add a sound here; other gestures play without one.
        switch (kind)
        {
            case PigGesture.Chatter:
                _audio.Play(PigSound.Chatter, 0.75f, 0f);
                break;
            case PigGesture.RumbleStrut:
                _audio.Play(PigSound.Rumble, 0.85f, 0f);
                break;
            case PigGesture.LookUp:
                _audio.Play(PigSound.Chirp, 0.6f, 0f);
                break;
        }
    }

    [PunRPC]
    private void RPC_React(byte reaction, PhotonMessageInfo info)
    {
        if (!_initialized) return;

        // The sound and pose play first, and then the happening is told to PigsApi.
        PlayReaction((Reaction)reaction, info);

        Character sender = info.Sender != null ? PlayerHandler.GetPlayerCharacter(info.Sender) : null;
        // Only the machine that sent the reaction knows which food and reason it offered; every
        // other machine reports them as null.
        bool fromMe = info.Sender != null && info.Sender.IsLocal;
        switch ((Reaction)reaction)
        {
            case Reaction.Ate:
            case Reaction.AteFavourite:
                _lastFed = Time.time;
                // The parameter is the raw byte here, so it is compared with Ate cast to byte.
                PigsApi.Tell(reaction == (byte)Reaction.Ate ? PigHappening.Ate : PigHappening.AteFavourite, this, sender, null, fromMe ? _offeredFood : null, null);
                break;
            case Reaction.Refused:
                PigsApi.Tell(PigHappening.Refused, this, sender, null, fromMe ? _offeredFood : null, fromMe ? _offeredReason : null);
                break;
            case Reaction.Petted:
                PigsApi.Tell(PigHappening.Petted, this, sender, null, null, null);
                break;
            case Reaction.HadEnough:
                PigsApi.Tell(PigHappening.HadEnough, this, sender, null, null, null);
                break;
            case Reaction.Nipped:
                PigsApi.Tell(PigHappening.Nipped, this, sender, null, null, null);
                break;
        }

        // Cleared after use, so a later reaction from this machine doesn't carry an old item name.
        if (fromMe)
            _offeredFood = _offeredReason = null;
    }

    private void PlayReaction(Reaction reaction, PhotonMessageInfo info)
    {
        switch (reaction)
        {
            case Reaction.Petted:
            case Reaction.HopOut:
                // Petting and hopping out share the small hop and chirp.
                _visual.Hop(1);
                _audio.Play(PigSound.Chirp, 0.6f, 0f);
                break;
            case Reaction.Ate:
                _begStreak = 0;
                // Trust is raised inside the RPC, so a feed by any player counts, but GainTrust
                // acts only on the owner's machine.
                GainTrust(TrustPerFood);
                if (Def.Curiosity < 0.4f)
                    _visual.Gesture(PigGesture.Sniff, 1.4f);
                _visual.Hop(3);
                _visual.Chew(3f);
                _audio.Play(PigSound.Munch, 0.9f, 0f);
                break;
            case Reaction.AteFavourite:
                _begStreak = 0;
                GainTrust(TrustPerTreat);
                // Popcorn is tried first; when it doesn't play, six hops stand in.
                if (!_visual.Popcorn(3))
                    _visual.Hop(6);
                _visual.Chew(5f);
                _audio.Play(PigSound.Wheek, 0.9f, 0f);
                _audio.Play(PigSound.Munch, 0.85f, 0.5f);
                break;
            case Reaction.Refused:
                _visual.Shake();
                _audio.Play(PigSound.Squeak, 0.45f, 0f);
                break;
            case Reaction.Nipped:
                _visual.Lunge();
                _audio.Play(PigSound.Squeak, 1f, 0f);
                // A nip or HadEnough ends the petting at once on every machine, and the owner
                // moves the pig away from whoever sent it.
                _lastPettingSignal = -10f;
                if (photonView.IsMine)
                    ScurryAwayFrom(SenderPosition(info), 1.6f);
                break;
            case Reaction.HadEnough:
                _audio.Play(PigSound.Squeak, 0.7f, 0f);
                _lastPettingSignal = -10f;
                if (photonView.IsMine)
                    ScurryAwayFrom(SenderPosition(info), 1.2f);
                break;
        }
    }

    public void SendPetting(float purr, bool active = true)
    {
        // The petter is the local character; without one, the pig's own position is used.
        Vector3 petter = Character.localCharacter != null ? Character.localCharacter.Center : transform.position;
        SetPettingLocal(purr, petter, active);
        // Local state is set directly, so the RPC goes only to the others; the purr travels as a
        // 0..255 byte.
        photonView.RPC("RPC_Petting", RpcTarget.Others, (byte)Mathf.RoundToInt(Mathf.Clamp01(purr) * 255f), active);
    }

    [PunRPC]
    private void RPC_Petting(byte purr, bool active, PhotonMessageInfo info)
    {
        if (_initialized)
            SetPettingLocal(purr / 255f, SenderPosition(info), active);
    }

    private void SetPettingLocal(float purr, Vector3 petterPosition, bool active)
    {
        // An inactive signal pushes the last signal ten seconds back, so petting ends at once
        // instead of after the timeout.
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
        Vector3 away = transform.position - from;
        away.y = 0f;
        // A pig standing on the sender's position runs off in a random flat direction.
        away = away.sqrMagnitude > 0.01f ? away.normalized : RandomFlatDirection();
        _target = transform.position + away * metres;
        // StepAside walks the given distance off for 2 s; while it runs, ChooseActivity's own
        // personal-space step-aside is skipped.
        StartActivity(PigActivity.StepAside, 2f);
    }

    private Vector3 SenderPosition(PhotonMessageInfo info)
    {
        Character sender = info.Sender != null ? PlayerHandler.GetPlayerCharacter(info.Sender) : null;
        // Falls back to the pig's own position when the sender has no character on this machine.
        return sender != null ? sender.Center : transform.position;
    }

    private static int TrustLevel(float trust)
    {
        // Four levels, starting at 0, 0.3, 0.6 and 0.9; AcceptItem shows a message when a feed
        // crosses into a higher one.
        if (trust >= 0.9f) return 3;
        if (trust >= 0.6f) return 2;
        return trust >= 0.3f ? 1 : 0;
    }

    private void GainTrust(float amount)
    {
        if (!photonView.IsMine || !Def.LearnsTrust) return;

        _trust = Mathf.Min(1f, _trust + amount);
        PigSummoner.RememberTrust(Def, _trust);
    }

    /// <summary>
    /// Social scenes may only pick an owned pig on the ground that is resting or wandering and not
    /// hopping, petted or at a campfire.
    /// </summary>
    internal bool IsFreeForSocial =>
        _initialized && photonView.IsMine && _hopTime < 0f && State != PigState.InBackpack
        && !IsBeingPetted && _campfire == null
        && _activity is PigActivity.Rest or PigActivity.Wander;

    internal bool InSocial => _activity == PigActivity.Social;
    internal bool IsLying => State is PigState.Lying or PigState.Sleeping;
    internal bool IsAsleep => State == PigState.Sleeping;
    internal float YawDegrees => _yaw;
    /// <summary>
    /// Equals 1 for a pig of scale 1 at size 1.3, the same 1.3 the backpack claim divides by.
    /// </summary>
    internal float SizeFactor => _size * Def.Scale / 1.3f;

    internal void BeginSocial()
    {
        // Social lasts up to 600 s and keeps ChooseActivity out entirely; the caller ends it with
        // EndSocial.
        StartActivity(PigActivity.Social, 600f);
        if (State is PigState.Lying or PigState.Sleeping)
        {
            State = PigState.Idle;
            _standUpUntil = Time.time + 1.3f;
        }
    }

    internal void EndSocial(float restSeconds)
    {
        if (_activity == PigActivity.Social)
            StartActivity(PigActivity.Rest, restSeconds);
    }

    internal bool SocialWalk(Vector3 point, float speedFactor, float dt)
    {
        Vector3 toPoint = point - transform.position;
        toPoint.y = 0f;
        // Returns true only once within 4 cm; a frame spent walking returns false, and so does
        // waiting to finish getting up.
        if (toPoint.magnitude < 0.04f)
            return true;
        if (Time.time < _standUpUntil)
            return false;

        // Speed factors over 1.8 show the run state.
        _socialMoved = MoveTowards(point, WalkSpeed * Def.SpeedMultiplier * speedFactor, speedFactor > 1.8f, dt, 0.02f);
        return false;
    }

    internal void SocialFace(Vector3 point, float dt)
    {
        FaceTowards(point, 260f, dt);
    }

    /// <summary>
    /// Puts the pig straight down for a social scene. A _restTime of 99 means Rest doesn't treat it
    /// as freshly resting, a forced sleep skips the roll, and the nap length fixes when
    /// ChooseActivity may move the pig again.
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

    public bool IsInteractible(Character interactor)
    {
        // Refused while the petting window is open on this machine or while a jar scene runs.
        return CanBePetted && !PettingWindow.IsActive && _jarPhase == JarPhase.None;
    }

    public void Interact(Character interactor)
    {
        // Only the local player's own interaction opens the window.
        if (!interactor.IsLocal || !PettingWindow.CanStart) return;

        Plugin.Verbose(interactor.characterName + " starts petting " + Def.Key);
        PettingWindow.Begin(this);
    }

    public void HoverEnter()
    {
        _visual.SetHighlighted(true);
    }

    public void HoverExit()
    {
        _visual.SetHighlighted(false);
    }

    public Vector3 Center()
    {
        return _visual != null ? _visual.Center : transform.position;
    }

    public Transform GetTransform()
    {
        return transform;
    }

    public string GetInteractionText()
    {
        return Lang.Get("ui.pet");
    }

    public string GetName()
    {
        return Def.DisplayName;
    }

    public bool SecondaryInteractOnly => false;

    public bool AllowInteraction()
    {
        // Feeding is refused while the pig is in the pack or during the jar scene.
        return CanBePetted && _jarPhase == JarPhase.None;
    }

    public string GetPrompt()
    {
        return Lang.Get("ui.feed");
    }

    public void AcceptItem(Item item, Character interactor)
    {
        // Runs on the feeding player's machine, which need not own the pig; its effects reach the
        // pig through RPCs.
        string itemName = item.GetItemName(null);
        FoodVerdict verdict = FoodRules.Evaluate(item);
        Plugin.Verbose($"{interactor.characterName} offers {FoodRules.PrefabName(item)} ({itemName}) to {Def.Key}: {verdict}");

        _offeredFood = itemName;
        bool edible = verdict is FoodVerdict.Edible or FoodVerdict.Favourite;
        _offeredReason = edible ? null : ReasonKey(verdict);

        if (edible)
        {
            bool favourite = verdict == FoodVerdict.Favourite;
            bool isJar = item.TryGetComponent(out PeaJarParts jar);
            // A favourite jar with more left in it gets the eating scene.
            bool snack = isJar && favourite && PeaJarParts.UsesLeft(item) > 1;
            // The jar checks come before ConsumeOneUse, so a jar with two uses left still has one
            // after this feed.
            if (isJar)
                jar.OpenFor(2f);

            // A use is consumed for every edible item, whether or not the jar scene follows.
            IItemAcceptor.ConsumeOneUse(item);

            if (snack)
                StartJarSnack(item);
            else
                React(favourite ? Reaction.AteFavourite : Reaction.Ate);

            PigSummoner.ShowMessage(Lang.ForPig(Def, favourite ? "food.ate_favourite" : "food.ate", ("item", itemName)));

            // The preview adds the gain to this machine's copy of trust; the real gain happens
            // later in the reaction RPC on the owner's machine. With trust at 0.55, a favourite
            // gives 0.75 and crosses into level 2.
            if (Def.LearnsTrust)
            {
                int before = TrustLevel(_trust);
                int after = TrustLevel(Mathf.Min(1f, _trust + (favourite ? TrustPerTreat : TrustPerFood)));
                if (after > before)
                    PigSummoner.ShowMessage(Lang.ForPig(Def, $"trust.{after}"));
            }
        }
        else
        {
            // A refused item is not consumed.
            React(Reaction.Refused);
            PigSummoner.ShowMessage(Lang.FoodRefusal(Def, itemName, verdict));
        }
    }

    private static string ReasonKey(FoodVerdict verdict)
    {
        // NotFood maps to not_food; any other verdict maps to its enum name in lower case.
        return verdict == FoodVerdict.NotFood ? "not_food" : verdict.ToString().ToLowerInvariant();
    }

    internal bool IsReady => _initialized;

    internal PigInfo Info(string language)
    {
        // Same begging test as in ChooseActivity without the activity check, but switched off
        // while sleeping.
        bool begging = _foodHolder != null
            && (_foodNearby is FoodVerdict.Edible or FoodVerdict.Favourite)
            && State != PigState.Sleeping;

        PigDoing doing;
        // The first match wins, in this order: riding, sleeping, petted, begging, walking,
        // resting, idle.
        if (State == PigState.InBackpack)
            doing = PigDoing.Riding;
        else if (State == PigState.Sleeping)
            doing = PigDoing.Sleeping;
        else if (IsBeingPetted)
            doing = PigDoing.BeingPetted;
        else if (begging)
            doing = PigDoing.Begging;
        else if (State is PigState.Walk or PigState.Run)
            doing = PigDoing.Walking;
        else if (State == PigState.Lying)
            doing = PigDoing.Resting;
        else
            doing = PigDoing.Idle;

        // Custom pigs describe their personality in the definition's gender; catalogue pigs use
        // the traits text for their key in the 'f' form.
        string traits = Def.IsCustom
            ? Lang.InLanguage(language, "personality." + Def.Personality.ToString().ToLowerInvariant() + ".desc", Def.Gender)
            : Lang.InLanguage(language, "pig." + Def.Key + ".traits", 'f');

        return new PigInfo
        {
            Name = Def.CustomName ?? Lang.InLanguage(language, "pig." + Def.Key + ".name", 'f'),
            Key = Def.Key,
            Female = Def.Gender != 'm',
            Traits = traits,
            PlayerMade = Def.IsCustom,
            Owner = OwnerCharacter(),
            Position = Center(),
            Doing = doing,
            BeggingFrom = begging ? _foodHolder : null,
            WantsTreat = begging && _foodNearby == FoodVerdict.Favourite,
            SecondsSinceFed = _lastFed >= 0f ? Time.time - _lastFed : (float?)null,
            SecondsSinceSummoned = Time.time - _summonedAt,
        };
    }

    // The jar scene is run by the pig's owner; whoever fed it asks them.
    private void StartJarSnack(Item jar)
    {
        // Sent only to the owning player, with the jar passed as its view id.
        photonView.RPC("RPC_JarSnackRequest", photonView.Owner, jar.photonView.ViewID);
    }

    [PunRPC]
    private void RPC_JarSnackRequest(int jarViewId)
    {
        // Machines that don't own the pig ignore the request.
        if (!photonView.IsMine || !_initialized) return;

        // When the pig is busy or the jar can't be found, it still gets the favourite reaction, so
        // the feed isn't lost.
        bool free = State != PigState.InBackpack && !IsBeingPetted
            && _activity != PigActivity.Social && _jarPhase == JarPhase.None;
        if (!free || FindJar(jarViewId) == null)
        {
            // No scene possible: it simply eats the treat.
            React(Reaction.AteFavourite);
            return;
        }

        // JarSnack is given 30 s; CheckJarSnack calls the scene off after 25 s in any case.
        StartActivity(PigActivity.JarSnack, 30f);
        if (State is PigState.Lying or PigState.Sleeping)
        {
            State = PigState.Idle;
            _standUpUntil = Time.time + 1.3f;
        }
        SendJarPhase(JarPhase.Approach, jarViewId);
    }

    private void SendJarPhase(JarPhase phase, int jarViewId)
    {
        photonView.RPC("RPC_JarPhase", RpcTarget.All, (byte)phase, jarViewId);
    }

    [PunRPC]
    private void RPC_JarPhase(byte phase, int jarViewId)
    {
        if (!_initialized) return;

        // Every machine, the owner included, records the phase and when it began; the owner's
        // UpdateJarSnackOwner and everyone's poses read them.
        _jarPhase = (JarPhase)phase;
        _jarPhaseStart = Time.time;
        _jarViewId = jarViewId;
        _jar = FindJar(jarViewId);
        // The jar may not be found on this machine; the poses then run with no mouth to aim at.
        _jar?.SetSnackPhase(_jarPhase);

        Plugin.Verbose($"{Def.Key}: pea jar scene {_jarPhase}"
            + (_jar != null
                ? $", jar mouth {_jar.Mouth.y - transform.position.y:0.00} m above the pig's feet, nose {_visual.Nose.y - transform.position.y:0.00}, {Vector3.Distance(_jar.Mouth, _visual.Nose):0.00} m apart"
                : ", no jar"));

        switch (_jarPhase)
        {
            case JarPhase.Approach:
                _jarFlakeTaken = false;
                _jarSceneStart = Time.time;
                break;
            case JarPhase.Poke:
                _visual.Lunge();
                _visual.Gesture(PigGesture.Sniff, 1f);
                break;
            case JarPhase.Nibble:
                _visual.Chew(JarNibbleSeconds);
                _audio.Play(PigSound.Munch, 0.85f, 0f);
                break;
            // None resets the head and flake poses set during the scene.
            case JarPhase.None:
                _visual.DropFlake();
                _visual.ReachUp = 0f;
                _visual.HeadPitchOverride = null;
                _jar = null;
                break;
        }
    }

    private static PeaJarParts FindJar(int viewId)
    {
        PhotonView view = PhotonView.Find(viewId);
        // Returns null for an unknown id or for a view without the jar component.
        if (view == null || !view.TryGetComponent(out PeaJarParts jar))
            return null;
        return jar;
    }

    private void UpdateJarSnackOwner(float dt)
    {
        float elapsed = Time.time - _jarPhaseStart;
        // The mouth counts only while the jar is held; putting the jar down during Approach or
        // Poke ends the scene, and the treat still counts as eaten.
        Vector3? mouth = _jar != null && _jar.IsHeld ? _jar.Mouth : (Vector3?)null;

        // The jar was put away or dropped before the flake was taken.
        if (_jarPhase is JarPhase.Approach or JarPhase.Poke && !mouth.HasValue)
        {
            FinishJarSnack();
            return;
        }

        bool moved = false;
        switch (_jarPhase)
        {
            case JarPhase.Approach:
                Vector3 approachMouth = mouth.Value;
                Vector3 spot = SpotUnder(approachMouth);
                Vector3 toSpot = spot - transform.position;
                toSpot.y = 0f;
                bool there = toSpot.magnitude < 0.04f;
                if (!there && Time.time >= _standUpUntil)
                    moved = MoveTowards(spot, WalkSpeed * Def.SpeedMultiplier, run: false, dt, 0.03f);
                else
                    FaceTowards(approachMouth, 300f, dt);

                bool lowEnough = approachMouth.y - transform.position.y < JarLowEnough;
                // Poke starts after 4 s regardless. It starts earlier only when the pig has been
                // in place for over 0.9 s and the mouth is less than 0.42 m above its feet, or
                // after 3 s of waiting.
                if (elapsed > JarApproachSeconds
                    || (there && elapsed > JarMinApproachSeconds && (lowEnough || elapsed > JarWaitSeconds)))
                    SendJarPhase(JarPhase.Poke, _jarViewId);
                break;

            case JarPhase.Poke:
                Vector3 pokeMouth = mouth.Value;
                Vector3 toPokeSpot = SpotUnder(pokeMouth) - transform.position;
                toPokeSpot.y = 0f;
                // During the poke, the pig creeps towards its spot at 0.06 m/s, limited per frame,
                // and only onto standable ground.
                if (toPokeSpot.magnitude > 0.02f
                    && TryGround(transform.position + Vector3.ClampMagnitude(toPokeSpot, JarCreepSpeed * dt), out Vector3 crept, out Vector3 creptNormal)
                    && creptNormal.y >= MinGroundNormalY
                    && Mathf.Abs(crept.y - transform.position.y) <= MaxStepHeight)
                    transform.position = crept;
                FaceTowards(pokeMouth, 300f, dt);
                if (elapsed > JarPokeSeconds)
                    SendJarPhase(JarPhase.Back, _jarViewId);
                break;

            case JarPhase.Back:
                Vector3 backwards = Quaternion.Euler(0f, _yaw, 0f) * Vector3.back;
                // Backing off covers 0.18 m in 0.7 s, about 0.26 m/s, along the pig's own backward
                // direction.
                Vector3 stepBack = transform.position + backwards * (JarBackMetres / JarBackSeconds * dt);
                if (TryGround(stepBack, out Vector3 backed, out Vector3 backedNormal)
                    && backedNormal.y >= MinGroundNormalY
                    && Mathf.Abs(backed.y - transform.position.y) <= MaxStepHeight)
                    transform.position = backed;
                if (elapsed > JarBackSeconds)
                    SendJarPhase(JarPhase.Nibble, _jarViewId);
                break;

            case JarPhase.Nibble:
                // Nibble only waits; FinishJarSnack then ends the scene and rests the pig for 2..4
                // s.
                if (elapsed > JarNibbleSeconds)
                    FinishJarSnack();
                break;
        }

        if (!moved && State is PigState.Walk or PigState.Run)
            State = PigState.Idle;
    }

    // Calls the scene off when something else took over or it ran too long.
    private void CheckJarSnack()
    {
        if (_jarPhase == JarPhase.None) return;

        // The scene is called off if the activity changed, the pig went into the pack, or 25 s
        // have passed since Approach; the treat still counts.
        if (_activity != PigActivity.JarSnack || State == PigState.InBackpack || Time.time - _jarSceneStart > JarSceneMaxSeconds)
        {
            Plugin.Verbose($"{Def.Key}: pea jar scene called off in {_jarPhase}");
            SendJarPhase(JarPhase.None, _jarViewId);
            React(Reaction.AteFavourite);
        }
    }

    private void FinishJarSnack()
    {
        // The phase reset and the eating reaction go out as two broadcast RPCs, in this order.
        SendJarPhase(JarPhase.None, _jarViewId);
        React(Reaction.AteFavourite);
        StartActivity(PigActivity.Rest, Random.Range(2f, 4f));
    }

    // Where the pig stands so its nose is just under the jar's mouth.
    private Vector3 SpotUnder(Vector3 mouth)
    {
        Vector3 toMouth = mouth - transform.position;
        toMouth.y = 0f;
        Vector3 direction = toMouth.sqrMagnitude > 0.0001f ? toMouth.normalized : transform.forward;
        // Example: with a nose reach of 0.2 m and the mouth 1 m ahead, the spot is 0.8 m ahead at
        // the pig's own height.
        return new Vector3(mouth.x, transform.position.y, mouth.z) - direction * NoseReach();
    }

    private float NoseReach()
    {
        Vector3 toNose = _visual.Nose - transform.position;
        toNose.y = 0f;
        // The flat distance from the pig's origin to its nose, clamped to 0.08..0.3 m.
        return Mathf.Clamp(toNose.magnitude, 0.08f, 0.3f);
    }

    // The poses of the jar scene, on every machine.
    private void UpdateJarSnackVisuals()
    {
        if (_jarPhase == JarPhase.None) return;

        // Non-owners end a scene on their own when a phase has lasted 25 s without a new one
        // arriving, calling the handler locally rather than over the network.
        if (!photonView.IsMine && Time.time - _jarPhaseStart > JarSceneMaxSeconds)
        {
            RPC_JarPhase((byte)JarPhase.None, _jarViewId);
            return;
        }

        float elapsed = Time.time - _jarPhaseStart;
        Vector3? mouth = _jar != null ? _jar.Mouth : (Vector3?)null;
        // The head follows the jar mouth in every phase until Nibble clears it.
        _visual.LookTarget = mouth;

        switch (_jarPhase)
        {
            case JarPhase.Approach:
                _visual.Begging = false;
                _visual.ReachUp = 0f;
                _visual.HeadPitchOverride = null;
                break;

            case JarPhase.Poke:
                _visual.Begging = true;
                if (mouth.HasValue)
                {
                    // Removing the current reach-up measures the lift from the unraised nose: a
                    // mouth at 0.3 m and a resting nose at 0.25 m give 0.035 m, under the 0.08 m
                    // cap.
                    Vector3 restingNose = _visual.Nose - Vector3.up * _visual.CurrentReachUp;
                    float lift = mouth.Value.y - 0.015f - restingNose.y;
                    _visual.ReachUp = Mathf.Clamp(lift, 0f, JarMaxReachUp);

                    Vector3 toMouth = mouth.Value - _visual.Nose;
                    float flat = new Vector2(toMouth.x, toMouth.z).magnitude;
                    // Pitch aims at the mouth: 0.05 m up over 0.1 m flat is about 27 degrees,
                    // within the range of -15..35.
                    _visual.HeadPitchOverride = Mathf.Clamp(Mathf.Atan2(toMouth.y, Mathf.Max(flat, 0.02f)) * Mathf.Rad2Deg, -15f, 35f);
                }
                if (elapsed >= JarTakeAt && !_jarFlakeTaken)
                {
                    _jarFlakeTaken = true;
                    _visual.HoldFlake(PeaJarParts.PigFlakeMesh, _jar != null ? _jar.FlakesMaterial : null);
                    _audio.Play(PigSound.Munch, 0.5f, 0f);
                }
                break;

            case JarPhase.Back:
                _visual.Begging = false;
                _visual.ReachUp = 0f;
                _visual.HeadPitchOverride = 5f;
                // Back shows the flake even on machines that missed the moment of taking it.
                if (!_jarFlakeTaken)
                {
                    _jarFlakeTaken = true;
                    _visual.HoldFlake(PeaJarParts.PigFlakeMesh, _jar != null ? _jar.FlakesMaterial : null);
                }
                break;

            case JarPhase.Nibble:
                _visual.LookTarget = null;
                _visual.Begging = false;
                // Chewing nods 3 degrees either side of -6, three times a second.
                _visual.HeadPitchOverride = -6f + Mathf.Sin(elapsed * Mathf.PI * 2f * 3f) * 3f;
                // The flake shrinks from 1 to 0 over the 3.5 s nibble.
                _visual.SetFlakeLeft(1f - elapsed / JarNibbleSeconds);
                break;
        }
    }

    /// <summary>
    /// Ground for every raycast and for the view check: the Terrain, Map and Default layers,
    /// resolved once when the class loads.
    /// </summary>
    private static readonly int GroundMask = LayerMask.GetMask("Terrain", "Map", "Default");
}
