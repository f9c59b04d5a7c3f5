/*
 * Simulates a networked guinea pig companion. The owner's client runs all behaviour in
 * SimulateAsOwner. That method picks an activity in ChooseActivity and walks the pig over raycast
 * ground. Other clients only ease towards the position, yaw, state, trust and pose received in
 * OnPhotonSerializeView. One-off events go out as RPCs so every client plays the same animation
 * and sound: reactions, gestures, petting signals and pea-jar phases. Most transitions are gated
 * by absolute Time.time deadlines, and StartActivity is the one place that resets per-activity
 * state. Nothing here does real work until Initialize has run.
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

/// <summary>
/// A guinea pig. The owner's machine simulates its behaviour; everyone else follows the
/// synced state.
/// </summary>
[DefaultExecutionOrder(31000)]
internal sealed class GuineaPig : MonoBehaviourPun, IPunObservable, IPunInstantiateMagicCallback, IInteractible, IItemAcceptor
{
	/// <summary>
	/// Steps of the pea-jar scene in playing order. The owner's client advances Approach, Poke,
	/// Back, Nibble and sends each step to everyone through RPC_JarPhase. None means no scene is
	/// running and also ends one on every client.
	/// </summary>
	internal enum JarPhase : byte
	{
		None = 0,
		Approach = 1,
		Poke = 2,
		Back = 3,
		Nibble = 4,
	}

	/// <summary>
	/// Travels as a byte through RPC_React, so each value must mean the same thing on every client.
	/// </summary>
	internal enum Reaction : byte
	{
		Petted = 0,
		Ate = 1,
		Refused = 2,
		HopOut = 3,
		Nipped = 4,
		HadEnough = 5,
		AteFavourite = 6,
		Popcorn = 7,
	}

	/// <summary>
	/// Stays at Gerda until Initialize replaces it from the instantiation data.
	/// </summary>
	public PigDefinition Def { get; private set; } = PigDefinitions.Gerda;

	/// <summary>
	/// Filled and emptied by OnEnable and OnDisable. ChooseActivity reads it to keep pigs apart and
	/// skips null entries.
	/// </summary>
	public static readonly List<GuineaPig> All = [];

	/// <summary>
	/// Shared by TryGround and by the line-of-sight test in IsSeenByOwner.
	/// </summary>
	private static readonly int GroundMask = LayerMask.GetMask("Terrain", "Map", "Default");

	/// <summary>
	/// Speeds are metres per second before Def.SpeedMultiplier is applied. RunDistance is the flat
	/// distance from the owner beyond which Follow switches from walking to running.
	/// </summary>
	private const float WalkSpeed = 1f, RunSpeed = 3.2f, RunDistance = 7f;

	// A guinea pig that falls far behind catches up out of sight.
	private const float TeleportDistance = 25f, TeleportHeight = 7f;
	// Seen by the owner and unable to catch up: teleport anyway.
	private const float ForceTeleportDistance = 45f, MaxCatchUpSpeed = 9f;

	/// <summary>Seconds of failed movement before giving up on reaching a spot.</summary>
	private const float StuckGiveUpSeconds = 2.5f;

	/// <summary>Highest step the pig's feet may climb in one move.</summary>
	private const float MaxStepHeight = 0.45f;

	/// <summary>Minimum up-component of the normal of the ground a pig stands on.</summary>
	private const float MinGroundNormalY = 0.55f;

	/// <summary>
	/// A resting pig closer than this to another pig on the XZ plane steps 0.5 m away from it in
	/// ChooseActivity.
	/// </summary>
	private const float PigSpacing = 0.45f;

	/// <summary>How long after its last signal the pig counts itself as petted.</summary>
	private const float PettingSignalTimeout = 1.5f;

	/// <summary>
	/// Starting from zero trust, thirteen ordinary foods fill trust (12.5 × 0.08 reaches 1).
	/// </summary>
	private const float TrustPerFood = 0.08f;
	/// <summary>
	/// Five treats fill trust from zero, since 5 × 0.2 = 1.
	/// </summary>
	private const float TrustPerTreat = 0.2f;

	// ---- Pea jar ----
	private const float JarApproachSeconds = 4f;
	/// <summary>
	/// Approach ends after at most JarApproachSeconds. It may end earlier only once the pig is at
	/// its spot, at least this long has passed, and the jar is low enough or JarWaitSeconds have
	/// passed.
	/// </summary>
	private const float JarMinApproachSeconds = 0.9f;
	/// <summary>
	/// Height in metres of the jar mouth above the pig's feet below which the pig may start poking.
	/// </summary>
	private const float JarLowEnough = 0.42f;
	private const float JarWaitSeconds = 3f;
	/// <summary>
	/// Length of the Poke phase. During it the pig creeps at JarCreepSpeed metres per second to
	/// keep its nose under the mouth.
	/// </summary>
	private const float JarPokeSeconds = 1.8f;
	private const float JarCreepSpeed = 0.06f;
	/// <summary>
	/// Seconds into Poke at which the flake appears in the pig's mouth on every client.
	/// </summary>
	private const float JarTakeAt = 1f;
	/// <summary>
	/// Back moves the pig 0.18 m over 0.7 s, about 0.26 m/s, opposite its facing.
	/// </summary>
	private const float JarBackSeconds = 0.7f;
	private const float JarBackMetres = 0.18f;
	private const float JarNibbleSeconds = 3.5f;
	/// <summary>
	/// Upper clamp in metres for how far the nose is lifted towards the jar mouth.
	/// </summary>
	private const float JarMaxReachUp = 0.08f;
	/// <summary>
	/// Caps the whole scene. CheckJarSnack measures it from the scene start on the owner, while
	/// UpdateJarSnackVisuals measures it from the last phase start on other clients.
	/// </summary>
	private const float JarSceneMaxSeconds = 25f;

	/// <summary>
	/// Set by BasketIn. While true, the owner's simulation walks the pig to the owner and hops it
	/// in, and UpdateHopOut is skipped, so it stays riding.
	/// </summary>
	private bool _heldInBasket;
	/// <summary>
	/// Tells UpdateHopArc that the current hop ends on the backpack seat rather than on the ground.
	/// </summary>
	private bool _hopIntoBasket;
	/// <summary>
	/// A standing pose waiting for the pig to be Idle and upright. It is dropped at _pendingUntil,
	/// three seconds after the command.
	/// </summary>
	private PigCommand? _pendingPose;
	private float _pendingUntil;
	/// <summary>
	/// Synced to other clients. It is forced back to false whenever the pig is not lying.
	/// </summary>
	private bool _stretched;

	private PigVisual _visual;
	private PigAudio _audio;
	private bool _initialized;

	private PigActivity _activity;
	/// <summary>
	/// Absolute Time.time deadline at which ChooseActivity may pick something new.
	/// </summary>
	private float _activityUntil;
	private Vector3 _target;
	private float _stuckTime;
	/// <summary>
	/// Negative means no hop in progress. Zero or more is the seconds elapsed in the current hop
	/// arc, and while it is so SimulateAsOwner does nothing but fly the arc.
	/// </summary>
	private float _hopTime = -1f;
	private float _hopDuration;
	private Vector3 _hopFrom, _hopTo;
	/// <summary>
	/// _yaw is the heading the pig moves and faces by. _lookYaw is the heading LookAround turns
	/// towards while idle.
	/// </summary>
	private float _yaw;
	private float _lookYaw;
	/// <summary>
	/// Seconds spent resting. Compared with Def.LieDownAfter, or 1.5 s at a campfire, to decide
	/// when to lie down.
	/// </summary>
	private float _restTime;
	private float _lyingTime;
	/// <summary>
	/// Makes the sleep chance roll only once per lie-down.
	/// </summary>
	private bool _sleepRolled;
	private float _napUntil;
	/// <summary>
	/// Until this time the pig is getting up or holding a gesture, so movement and pending poses
	/// wait.
	/// </summary>
	private float _standUpUntil;
	/// <summary>
	/// Seconds the owner has been still. Shared by UpdateHopOut while riding and by UpdateCampfire
	/// on foot; both zero it when their condition breaks.
	/// </summary>
	private float _settledTime;
	private Campfire _campfire;
	private Vector3 _campfireSpot;
	/// <summary>
	/// Body size from the instantiation data, clamped to 0.8–2. The backpack seat is sized as _size
	/// / 1.3.
	/// </summary>
	private float _size = 1f;

	/// <summary>
	/// Cache used only on non-owner clients; OwnerCharacter refreshes it when stale.
	/// </summary>
	private Character _ownerCharacter;
	private Vector3 _petterPosition;
	/// <summary>
	/// Starts at -10 so IsBeingPetted is false until a real petting signal arrives. Reactions reset
	/// it to -10 to end petting at once.
	/// </summary>
	private float _lastPettingSignal = -10f;

	/// <summary>
	/// Latest synced pose that FollowNetworkState eases towards on non-owner clients.
	/// </summary>
	private Vector3 _netPosition;
	private float _netYaw;
	/// <summary>
	/// Last frame's position, used for the animation speed. It is reset whenever the pig is
	/// teleported so the speed does not spike.
	/// </summary>
	private Vector3 _lastPosition;

	/// <summary>What an investigation is about; kept apart from the spot the pig walks to.</summary>
	private Vector3 _sniffTarget;

	/// <summary>Last thing sniffed, so it is not picked twice in a row.</summary>
	private UnityEngine.Object _lastSniffed;

	/// <summary>
	/// Earliest time for the next sniff trip. It is set even when a trip attempt finds nothing.
	/// </summary>
	private float _nextSniffTrip;
	private float _nextCuddle;
	/// <summary>
	/// Set when the pig reaches the target of Come, Investigate or Cuddle. StartActivity clears it.
	/// </summary>
	private bool _arrived;
	/// <summary>
	/// Set by SocialWalk during a frame. SimulateAsOwner reads it and clears it to stop the walk
	/// animation once social movement stops.
	/// </summary>
	private bool _socialMoved;
	/// <summary>
	/// Trust from 0 to 1. It is loaded from PigSummoner on the owner and received through sync
	/// elsewhere.
	/// </summary>
	private float _trust;
	private float _nextChirp;
	/// <summary>
	/// Food nearby is rechecked every 0.5 s. _nextBeg is when the next begging wheek may play.
	/// </summary>
	private float _nextBegCheck, _nextBeg;
	private Character _foodHolder;
	private FoodVerdict _foodNearby = FoodVerdict.NotFood;
	/// <summary>
	/// Stays at -1 until the pig has eaten, and Info reports no time since feeding until then.
	/// </summary>
	private float _lastFed = -1f;
	private bool _loggedRemoteRide;

	/// <summary>Which side of the owner the pig keeps to.</summary>
	private bool _leftSide;

	/// <summary>Where the owner was last seen alive.</summary>
	private Vector3 _ownerLastSeen;

	/// <summary>How many begging calls in a row, for the growing gap between repeats.</summary>
	private int _begStreak;

	/// <summary>
	/// Lets Info report how long ago this pig was spawned on this client.
	/// </summary>
	private float _summonedAt;

	// What the local player last offered, for the reaction answering it.
	private string _offeredFood;
	/// <summary>
	/// Food name and refusal reason, kept only on the client that offered the food. RPC_React
	/// passes them to PigsApi and then clears them.
	/// </summary>
	private string _offeredReason;

	/// <summary>
	/// Current pea-jar phase on this client. Every client sets it from RPC_JarPhase, and it blocks
	/// commands, petting and feeding while not None.
	/// </summary>
	private JarPhase _jarPhase;
	private float _jarPhaseStart;
	private float _jarSceneStart;
	/// <summary>
	/// Photon view id of the jar. Each client resolves it to its own PeaJarParts through FindJar.
	/// </summary>
	private int _jarViewId;
	private PeaJarParts _jar;
	/// <summary>
	/// Makes sure the flake is put in the pig's mouth only once per scene, whether in Poke or,
	/// failing that, in Back.
	/// </summary>
	private bool _jarFlakeTaken;

	/// <summary>The pig stops this far from its owner when called.</summary>
	private float ComeDistance => Def.PersonalSpace * 0.7f + 0.15f;

	/// <summary>
	/// Written by the owner's simulation and sent in OnPhotonSerializeView. On other clients it
	/// only changes from received data.
	/// </summary>
	public PigState State { get; private set; }
	public PigVisual Visual => _visual;

	internal bool IsHeldInBasket => _heldInBasket;

	internal bool IsRiding => State == PigState.InBackpack;

	internal bool LeftSide => _leftSide;

	public bool CanBePetted => _initialized && State != PigState.InBackpack;

	/// <summary>
	/// A pig whose definition does not learn trust always reports full trust.
	/// </summary>
	public float Trust => Def.LearnsTrust ? _trust : 1f;

	/// <summary>
	/// Flat distance to the owner's feet, updated by the owner's simulation. It is positive
	/// infinity while the owner is dead.
	/// </summary>
	internal float OwnerDistance { get; private set; }

	/// <summary>
	/// True for 1.5 s after the last petting signal, so petting needs a steady stream of signals.
	/// </summary>
	public bool IsBeingPetted => Time.time - _lastPettingSignal < PettingSignalTimeout;

	internal bool IsReady => _initialized;

	/// <summary>Answers a command from the owner's radial menu.</summary>
	internal bool Command(PigCommand command)
	{
		// Commands are refused before initialization, on non-owner clients, during a pea-jar scene
		// or while the pig is being petted. A false result means the command had no effect.
		if (!_initialized || !photonView.IsMine || _jarPhase != JarPhase.None || IsBeingPetted) return false;
		Character owner = Character.localCharacter;
		if (owner == null || owner.data.dead) return false;

		Plugin.Verbose($"{Def.Key}: command {command}");

		// Any command ends a social scene first, giving the pig one second of Rest.
		if (_activity == PigActivity.Social) StartActivity(PigActivity.Rest, 1f);

		switch (command)
		{
			case PigCommand.Come:
				_heldInBasket = false;
				_pendingPose = null;
				// A riding pig hops out beside the owner, but only when the owner is grounded and
				// not climbing. Otherwise the command is still accepted and the pig keeps riding.
				if (State == PigState.InBackpack)
				{
					if (CanLeaveBasket(owner)) HopOut(owner, null);
				}
				else
				{
					// Come gives up after 20 s if the pig has not arrived, falling back to a short
					// Rest in UpdateCome.
					StartActivity(PigActivity.Come, 20f);
				}
				return true;

			case PigCommand.BasketIn:
				_pendingPose = null;
				_heldInBasket = true;
				// A lying pig must stand up before it can walk back to the basket.
				if (State is PigState.Lying or PigState.Sleeping) StandUp();
				// Follow is the activity UpdateGoingToBasket expects. SimulateAsOwner sends the
				// pig there next frame because _heldInBasket is now true.
				if (State != PigState.InBackpack) StartActivity(PigActivity.Follow, 60f);
				return true;

			case PigCommand.BasketOut:
				_heldInBasket = false;
				if (State == PigState.InBackpack)
				{
					// Lands beside a lit campfire within 12 m of the owner when there is one,
					// otherwise beside the owner.
					if (CanLeaveBasket(owner)) HopOut(owner, NearestLitCampfire(owner.Center, 12f));
				}
				else if (_hopTime < 0f)
				{
					// A pig on foot that is not mid-hop just pauses for 1–2 s.
					StartActivity(PigActivity.Rest, Random.Range(1f, 2f));
				}
				return true;
		}

		// Everything below sets a pose; a riding or hopping pig is left alone.
		if (State == PigState.InBackpack || _hopTime >= 0f) return false;

		_heldInBasket = false;
		// The four-second Rest is replaced by the nap deadline for Lie and Sleep, and kept for
		// standing poses.
		StartActivity(PigActivity.Rest, 4f);

		switch (command)
		{
			case PigCommand.Lie:
				_pendingPose = null;
				_stretched = false;
				State = PigState.Lying;
				_lyingTime = 0f;
				_sleepRolled = false;
				// A commanded Lie keeps the sleep roll: _sleepRolled is false and _lyingTime
				// starts at zero, so Rest may still roll for sleep later. The nap lasts 60–120 s.
				_napUntil = Time.time + Random.Range(60f, 120f);
				_activityUntil = _napUntil;
				return true;

			// Sleep marks the roll as done, so the pig stays asleep for 120–240 s instead of
			// rolling again.
			case PigCommand.Sleep:
				_pendingPose = null;
				_stretched = true;
				State = PigState.Sleeping;
				_lyingTime = 0f;
				_sleepRolled = true;
				_napUntil = Time.time + Random.Range(120f, 240f);
				_activityUntil = _napUntil;
				return true;

			default:
				// A standing pose waits for the pig to stand up and settle first.
				if (State is PigState.Lying or PigState.Sleeping) StandUp();
				// A walking pig is stopped in place. UpdatePendingPose then fires the pose once
				// State is Idle and the stand-up lock has passed.
				if (State is PigState.Walk or PigState.Run) State = PigState.Idle;
				_pendingPose = command;
				_pendingUntil = Time.time + 3f;
				return true;
		}
	}

	/// <summary>
	/// Makes the pig upright and blocks movement and poses for 1.3 s while it gets up. It also
	/// zeroes the rest timer so it does not lie straight back down.
	/// </summary>
	private void StandUp()
	{
		State = PigState.Idle;
		_stretched = false;
		_standUpUntil = Time.time + 1.3f;
		_restTime = 0f;
	}

	private static bool CanLeaveBasket(Character owner)
	{
		// The owner must be on the ground and not climbing or passed out before a pig may hop out.
		return !OwnerIsBusyClimbing(owner) && owner.data.isGrounded;
	}

	private void UpdatePendingPose()
	{
		if (_pendingPose is not { } pending) return;
		// A pose not played within three seconds of the command is dropped.
		if (Time.time > _pendingUntil)
		{
			_pendingPose = null;
			return;
		}
		// Waits for Idle and for any stand-up or gesture lock to end, checking again each frame
		// until the deadline.
		if (State != PigState.Idle || Time.time < _standUpUntil) return;

		_pendingPose = null;
		_restTime = 0f;
		switch (pending)
		{
			case PigCommand.Groom:
				Gesture(PigGesture.Groom, 3.5f);
				StartActivity(PigActivity.Rest, 4f);
				break;
			case PigCommand.Beg:
				Gesture(PigGesture.Beg, 3f);
				StartActivity(PigActivity.Rest, 3.5f);
				break;
			case PigCommand.Popcorn:
				// Popcorn goes through RPC_React so every client runs the popcorn animation.
				photonView.RPC(nameof(RPC_React), RpcTarget.All, (byte)Reaction.Popcorn);
				StartActivity(PigActivity.Rest, 3f);
				break;
		}

		// Reuses the stand-up lock as a gesture lock, so the pig does not walk off or start
		// another pose mid-gesture.
		_standUpUntil = Time.time + (pending switch
		{
			PigCommand.Groom => 3.5f,
			PigCommand.Beg => 3f,
			_ => 2f,
		});
	}

	private void UpdateCome(Character owner, Vector3 ownerFeet)
	{
		// After arriving, the pig watches the owner until _activityUntil, six seconds set on
		// arrival, then rests for its usual idle time.
		if (_arrived)
		{
			if (Time.time >= _activityUntil)
				StartActivity(PigActivity.Rest, Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));
			return;
		}

		if (Time.time >= _activityUntil)
		{
			StartActivity(PigActivity.Rest, Random.Range(1f, 2f));
			return;
		}

		// The spot in front of the owner, a little to the pig's own side.
		Vector3 ownerFacing = OwnerLookFlat(owner);
		// The target sits 0.22 m to the pig's own side of the owner's view line. Two pigs on
		// opposite sides therefore do not pick the same spot.
		Vector3 sideways = Vector3.Cross(Vector3.up, ownerFacing) * (_leftSide ? -0.22f : 0.22f);
		Vector3 inFront = ownerFeet + ownerFacing * ComeDistance + sideways;
		// The spot in front of the owner is used only on ground that is walkable and within 0.6 m
		// in height of the owner's feet. Otherwise the pig stops at ComeDistance on the line from
		// the owner to itself. With PersonalSpace 1, ComeDistance is 0.85 m.
		_target = TryGround(inFront, out Vector3 spot, out Vector3 spotNormal)
			&& spotNormal.y >= MinGroundNormalY && Mathf.Abs(spot.y - ownerFeet.y) < 0.6f
			? spot
			: ownerFeet + Flat(transform.position - ownerFeet).normalized * ComeDistance;

		Vector3 toTarget = _target - transform.position;
		toTarget.y = 0f;
		// Arrival needs the pig within 0.2 m on the XZ plane. The target is recomputed every
		// frame, so a moving owner keeps the pig coming.
		if (toTarget.magnitude < 0.2f)
		{
			_arrived = true;
			State = PigState.Idle;
			// Keep watching the owner for a few seconds after arriving.
			_activityUntil = Time.time + 6f;
			Gesture(PigGesture.LookUp, 5.5f);
		}
	}

	/// <summary>Run or walk towards the owner when called.</summary>
	private float ComeSpeed(float distance, out bool run)
	{
		// Beyond 3 m the pig runs at RunSpeed scaled by distance/8, clamped to 1–1.8. At 12 m that
		// gives 3.2 × 1.5 = 4.8 before the multiplier; at 2 m it walks at 1.2.
		run = distance > 3f;
		float speed = run ? RunSpeed * Mathf.Clamp(distance / 8f, 1f, 1.8f) : 1.2f;
		return speed * Def.SpeedMultiplier;
	}

	private void UpdateGoingToBasket(Character owner, Vector3 ownerFeet, float distance, float verticalGap, float dt)
	{
		// Keeps the activity as Follow so the shared movement code, such as teleporting out of
		// sight when stuck, treats the pig as following.
		if (_activity != PigActivity.Follow) StartActivity(PigActivity.Follow, 60f);

		if (Time.time < _standUpUntil) return;

		// The pig hops in when within 1.4 m and 1.2 m in height of the owner. It also hops in if
		// walking has failed for longer than StuckGiveUpSeconds while within 5 m.
		if ((distance < 1.4f && verticalGap < 1.2f) || _stuckTime > StuckGiveUpSeconds && distance < 5f)
		{
			StartHopIntoBasket(owner);
			return;
		}

		if (_stuckTime > StuckGiveUpSeconds)
		{
			// The walk keeps failing: find a spot behind the owner instead.
			CatchUpFromBehind(owner, ownerFeet);
			return;
		}

		// Walk right up to — but not onto — the owner.
		Vector3 towards = Flat(ownerFeet - transform.position);
		// Aims 0.9 m short of the owner's feet so the pig does not walk into the owner's collider.
		// A zero direction falls back to world forward.
		Vector3 target = ownerFeet - (towards.sqrMagnitude > 0.01f ? towards.normalized : Vector3.forward) * 0.9f;
		float speed = ComeSpeed(distance, out bool run);
		bool stopped = !MoveTowards(target, speed, run, dt, 0.1f);
		if (stopped && State is PigState.Walk or PigState.Run) State = PigState.Idle;
	}

	private void StartHopIntoBasket(Character owner)
	{
		// When no seat can be found, the pig goes straight into the backpack without a hop.
		if (!BackpackSeat.TryGet(owner, _size / 1.3f, out BackpackSeat seat))
		{
			State = PigState.InBackpack;
			return;
		}
		StartHopArc(transform.position, seat.Top);
		_hopIntoBasket = true;
		// Short hops are stretched to at least 0.55 s so the jump onto the back stays visible.
		_hopDuration = Mathf.Max(_hopDuration, 0.55f);
		// The HopOut reaction plays the same hop and chirp for jumping in as for jumping out.
		photonView.RPC(nameof(RPC_React), RpcTarget.All, (byte)Reaction.HopOut);
	}

	/// <returns>The vector on the XZ plane.</returns>
	private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

	#region Lifecycle

	/// <summary>
	/// Photon calls this on every client when the pig is created; Start also calls Initialize, and
	/// its guard makes it run once.
	/// </summary>
	public void OnPhotonInstantiate(PhotonMessageInfo info)
	{
		Initialize();
		// The greeting and Summoned event are skipped when the instantiation was sent more than
		// five seconds ago, such as for a pig that already existed when this client joined.
		if (PhotonNetwork.Time - info.SentServerTime < 5d)
		{
			_audio.Play(PigSound.Greet, 0.9f, 0.4f);
			PigsApi.Tell(PigHappening.Summoned, this, OwnerCharacter());
		}
	}

	private void Start()
	{
		Initialize();
	}

	/// <summary>
	/// Reads instantiation data: byte 0 is the definition id and item 1 the size, clamped to 0.8–2.
	/// CustomPigs may supply a whole definition instead. Missing or wrong-typed data falls back to
	/// Gerda at size 1.
	/// </summary>
	private void Initialize()
	{
		if (_initialized) return;
		_initialized = true;

		photonView.FindObservables(true);
		object[] data = photonView.InstantiationData;
		byte id = data != null && data.Length != 0 && data[0] is byte sentId ? sentId : PigDefinitions.Gerda.Id;
		float size = data != null && data.Length > 1 && data[1] is float sentSize ? Mathf.Clamp(sentSize, 0.8f, 2f) : 1f;
		PigDefinition custom = CustomPigs.FromNetwork(data, out bool customLeftSide);
		Def = custom ?? PigDefinitions.Get(id) ?? PigDefinitions.Gerda;
		// Built-in pigs with an even Id keep to the owner's left. Custom pigs carry their side in
		// the network data.
		_leftSide = custom != null ? customLeftSide : Def.Id % 2 == 0;
		_size = size;
		name = $"GuineaPig_{Def.Key}_{photonView.ViewID}";

		var visualObject = new GameObject("Visual");
		visualObject.transform.SetParent(transform, false);
		_visual = visualObject.AddComponent<PigVisual>();
		_visual.Build(Def, size);

		// The collider grows with the same factor as the visual. For example, Def.Scale 1.2 at
		// size 1.5 multiplies radius, height and centre by 1.8.
		if (TryGetComponent(out CapsuleCollider capsule))
		{
			float scale = Def.Scale * size;
			capsule.radius *= scale;
			capsule.height *= scale;
			capsule.center *= scale;
		}

		_audio = gameObject.AddComponent<PigAudio>();
		_audio.Setup(Def);

		_yaw = transform.eulerAngles.y;
		_lookYaw = _yaw;
		_summonedAt = Time.time;
		_netPosition = transform.position;
		_netYaw = _yaw;
		_lastPosition = transform.position;
		StartActivity(PigActivity.Rest, Random.Range(1f, 2.5f));
		_nextChirp = Time.time + Random.Range(4f, 10f);
		_nextCuddle = Time.time + Random.Range(240f, 480f);
		// Only the owner loads remembered trust. Other clients get trust through
		// OnPhotonSerializeView.
		if (photonView.IsMine) _trust = PigSummoner.TrustOf(Def);

		Plugin.Log.LogInfo($"{name} spawned (owner: {photonView.Owner?.NickName}, mine: {photonView.IsMine}, synced components: {photonView.ObservedComponents?.Count ?? 0})");
	}

	private void OnEnable()
	{
		// Registration follows enable state, so a disabled pig is left out of spacing and social
		// checks.
		All.Add(this);
	}

	private void OnDisable()
	{
		All.Remove(this);
	}

	private void Update()
	{
		if (!_initialized) return;

		// The owner simulates and runs the jar-scene watchdog. Everyone else just follows synced
		// state.
		if (photonView.IsMine)
		{
			SimulateAsOwner(Time.deltaTime);
			CheckJarSnack();
		}
		else
		{
			// A non-owner copy removes itself when its owner has left or gone inactive.
			if (photonView.Owner == null || photonView.Owner.IsInactive)
			{
				Destroy(gameObject);
				return;
			}
			FollowNetworkState(Time.deltaTime);
		}

		Vector3 moved = transform.position - _lastPosition;
		moved.y = 0f;
		// Animation speed is horizontal movement per second, capped at 6. For example, 0.05 m in a
		// 1/60 s frame gives 3.
		_visual.Speed = Time.deltaTime > 0f ? Mathf.Min(moved.magnitude / Time.deltaTime, 6f) : 0f;
		_lastPosition = transform.position;
		_visual.State = State;

		// Only the owner decides stretching. Other clients show the synced value.
		if (photonView.IsMine && !IsLying) _stretched = false;
		_visual.Stretched = _stretched;
		_visual.LookTarget = IsBeingPetted ? (Vector3?)_petterPosition : null;
		// Purring stops on its own once petting signals are older than PettingSignalTimeout.
		if (!IsBeingPetted && _audio.PurrLevel > 0f) SetPurr(0f);

		UpdateVoice();
		// Begging shows only while standing Idle with acceptable food nearby.
		// UpdateJarSnackVisuals runs afterwards and may override it during a jar scene.
		_visual.Begging = State == PigState.Idle && _foodNearby is FoodVerdict.Accepted or FoodVerdict.Favourite;
		UpdateJarSnackVisuals();
	}

	/// <summary>
	/// Runs after Update each frame. It either clears the riding pose or perches the pig on its
	/// owner's backpack seat, on every client.
	/// </summary>
	private void LateUpdate()
	{
		if (!_initialized) return;

		if (State != PigState.InBackpack)
		{
			_visual.ClearRiding();
			_visual.SetShown(true);
			return;
		}

		// The owner's own first-person view never shows the pig on the back.
		bool firstPerson = photonView.IsMine && !MainCameraMovement.IsSpectating && !RearView.Active;
		Character owner = OwnerCharacter();
		float seatSize = _size / 1.3f;
		BackpackSeat seat = default;
		// The rider is hidden whenever the owner is missing or dead or no seat is found.
		bool shown = !firstPerson && owner != null && !owner.data.dead && BackpackSeat.TryGet(owner, seatSize, out seat);

		if (!photonView.IsMine && !_loggedRemoteRide)
		{
			_loggedRemoteRide = true;
			Plugin.Log.LogInfo($"{name} rides on {(owner != null ? owner.characterName : "an unknown player")}'s back, shown: {shown}");
		}

		if (!shown)
		{
			_visual.SetShown(false);
			return;
		}

		_visual.SetShown(true);

		// The pig sits off-centre towards its own side, leaning outward and backward from the
		// seat.
		float side = _leftSide ? 1f : -1f;
		Vector3 outward = (seat.Up * 0.6f + seat.Back * 0.8f).normalized;
		outward = (outward + seat.Side * (side * 0.18f)).normalized;
		Quaternion pose = Quaternion.LookRotation(outward, seat.Back);
		// Offsets scale with the seat size, so a size-2 pig sits proportionally further from the
		// seat top.
		Vector3 perch = seat.Top + seat.Up * (0.02f * seatSize) + seat.Side * (side * 0.1f * seatSize) + seat.Back * (0.02f * seatSize);
		_visual.SetRidingPose(perch, pose, 0.62f);

		CarrierBaskets.Request(owner, in seat, seatSize);
	}

	private Character OwnerCharacter()
	{
		// The owner's own pig always belongs to the local character. Other clients look the
		// character up from the Photon owner.
		if (photonView.IsMine) return Character.localCharacter;

		// The lookup is redone when the cache is empty, its view is gone or it now belongs to
		// another player.
		if (_ownerCharacter == null || _ownerCharacter.photonView == null || _ownerCharacter.photonView.Owner != photonView.Owner)
			_ownerCharacter = photonView.Owner != null ? PlayerHandler.GetPlayerCharacter(photonView.Owner) : null;
		return _ownerCharacter;
	}

	#endregion

	#region Behaviour (owner's machine)

	/// <summary>
	/// Each frame, first match wins in this order: no local character, mid-hop arc, dead owner,
	/// riding, owner climbing, teleport catch-up, jar scene, social scene, going to the basket.
	/// After those comes the normal activity choice and movement.
	/// </summary>
	private void SimulateAsOwner(float dt)
	{
		Character owner = Character.localCharacter;
		if (owner == null)
		{
			// With no local character the pig is parked in the backpack until one appears.
			State = PigState.InBackpack;
			return;
		}

		if (_hopTime >= 0f)
		{
			UpdateHopArc(owner, dt);
			return;
		}

		if (owner.data.dead)
		{
			WaitForOwner(dt);
			return;
		}

		_ownerLastSeen = owner.Center;
		// The owner lives again, so the infinite rest of WaitForOwner ends.
		if (float.IsPositiveInfinity(_activityUntil)) _activityUntil = Time.time;

		if (State == PigState.InBackpack)
		{
			// A riding pig is kept at the owner's centre, so a later hop starts from there and
			// remote copies can snap when it leaves.
			transform.position = owner.Center;
			if (!_heldInBasket) UpdateHopOut(owner, dt);
			return;
		}

		if (OwnerIsBusyClimbing(owner) && !IsBeingPetted)
		{
			// The pig jumps into the backpack without a hop arc while its owner climbs or stays
			// airborne for more than 1.2 s. Petting postpones this.
			State = PigState.InBackpack;
			_settledTime = 0f;
			_campfire = null;
			return;
		}

		Vector3 ownerFeet = owner.data.isGrounded ? owner.data.groundPos : owner.Center;
		Vector3 fromOwner = transform.position - ownerFeet;
		float verticalGap = Mathf.Abs(fromOwner.y);
		fromOwner.y = 0f;
		float distance = fromOwner.magnitude;

		// Far away means 25 m across or 7 m vertically. An unseen pig teleports behind the owner
		// at once; a visible one only beyond 45 m. For example, a pig 30 m away in plain view
		// keeps walking.
		if ((distance > TeleportDistance || verticalGap > TeleportHeight)
			&& (!IsSeenByOwner() || distance > ForceTeleportDistance))
		{
			CatchUpFromBehind(owner, ownerFeet);
			return;
		}

		OwnerDistance = distance;

		if (_activity == PigActivity.JarSnack && !IsBeingPetted)
		{
			UpdateJarSnackOwner(dt);
			ApplyRotation();
			return;
		}

		if (_activity == PigActivity.Social && !IsBeingPetted)
		{
			if (!_socialMoved && State is PigState.Walk or PigState.Run) State = PigState.Idle;
			_socialMoved = false;
			ApplyRotation();
			return;
		}

		if (_heldInBasket && !IsBeingPetted)
		{
			UpdateGoingToBasket(owner, ownerFeet, distance, verticalGap, dt);
			ApplyRotation();
			return;
		}

		UpdatePendingPose();
		ChooseActivity(owner, ownerFeet, fromOwner, distance, dt);

		// A lying pig whose activity now needs walking is stood up. The 1.3 s stand-up lock delays
		// its first step.
		bool lying = IsLying;
		bool moving = _activity is PigActivity.Wander or PigActivity.Follow or PigActivity.StepAside
			or PigActivity.Investigate or PigActivity.Cuddle or PigActivity.Beg
			|| _activity == PigActivity.Come && !_arrived;
		if (lying && moving)
		{
			State = PigState.Idle;
			_standUpUntil = Time.time + 1.3f;
			lying = false;
		}

		bool moved = false;
		switch (_activity)
		{
			case PigActivity.BeingPetted:
				if (!lying) FaceTowards(_petterPosition, 240f, dt);
				break;

			case PigActivity.Rest:
				Rest(owner, dt);
				break;

			case PigActivity.Beg:
			{
				Vector3 toTarget = _target - transform.position;
				toTarget.y = 0f;
				if (toTarget.magnitude > 0.2f && Time.time >= _standUpUntil)
					moved = MoveTowards(_target, 1.3f * Def.SpeedMultiplier, false, dt, 0.15f);
				else if (_foodHolder != null)
					FaceTowards(_foodHolder.Center, 240f, dt);
				break;
			}

			case PigActivity.Come:
				if (!_arrived)
				{
					if (Time.time >= _standUpUntil)
					{
						float speed = ComeSpeed(distance, out bool run);
						moved = MoveTowards(_target, speed, run, dt, 0.15f);
					}
				}
				else
				{
					FaceTowards(owner.Center, 240f, dt);
				}
				break;

			case PigActivity.Investigate:
			case PigActivity.Cuddle:
				if (!_arrived)
				{
					Vector3 toTarget = _target - transform.position;
					toTarget.y = 0f;
					if (toTarget.magnitude < 0.2f)
						Arrive();
					else if (Time.time >= _standUpUntil)
						moved = MoveTowards(_target, WalkSpeed * Def.SpeedMultiplier, false, dt, 0.15f);
				}
				else
				{
					FaceTowards(_activity == PigActivity.Cuddle ? owner.Center : _sniffTarget, 220f, dt);
				}
				break;

			default:
				if (Time.time >= _standUpUntil)
					moved = MoveTowards(_target, MoveSpeed(owner, distance), ShouldRun(distance), dt, 0.15f);
				break;
		}

		// Any frame without a successful step leaves the walk or run state for Idle, so the
		// animation stops.
		if (!moved && State is PigState.Walk or PigState.Run) State = PigState.Idle;
		if (!IsLying) _stretched = false;
		ApplyRotation();
	}

	/// <summary>The owner is dead: stay put and look towards where they were last seen.</summary>
	private void WaitForOwner(float dt)
	{
		// Reports an infinite owner distance and drops the basket order, so the pig stays free
		// after its owner dies.
		OwnerDistance = float.PositiveInfinity;
		_heldInBasket = false;

		// A riding pig hops down 0.35 m to its side. If no walkable ground is found it stays in
		// the pack and tries again next frame.
		if (State == PigState.InBackpack)
		{
			float side = _leftSide ? 0.35f : -0.35f;
			Vector3 around = transform.position + Vector3.Cross(Vector3.up, transform.forward).normalized * side;
			if (TryGround(around, out Vector3 spot, out Vector3 spotNormal) && spotNormal.y >= MinGroundNormalY)
				StartHopArc(transform.position, spot);
			return;
		}

		if (IsBeingPetted)
		{
			if (!IsLying) FaceTowards(_petterPosition, 240f, dt);
			ApplyRotation();
			return;
		}

		// An infinite Rest keeps ChooseActivity from ever timing it out while the owner is dead;
		// SimulateAsOwner ends it once the owner lives.
		if (_activity != PigActivity.Rest) StartActivity(PigActivity.Rest, float.PositiveInfinity);
		if (State is PigState.Walk or PigState.Run) State = PigState.Idle;

		_restTime += dt;
		// Lies down after Def.LieDownAfter seconds of rest. This path never rolls for sleep.
		if (State == PigState.Idle && _restTime > Def.LieDownAfter && Time.time >= _standUpUntil)
		{
			State = PigState.Lying;
			_lyingTime = 0f;
		}
		if (State == PigState.Idle) LookAround(_ownerLastSeen, dt);
		ApplyRotation();
	}

	/// <summary>
	/// Picks the activity by priority: petting, Come, campfire, Follow when too far, begging,
	/// stepping out of personal space, spacing from other pigs. Once the current activity's time is
	/// up, it then tries a nap, cuddle, investigation, wander, or another Rest.
	/// </summary>
	private void ChooseActivity(Character owner, Vector3 ownerFeet, Vector3 fromOwner, float distance, float dt)
	{
		if (IsBeingPetted)
		{
			_activity = PigActivity.BeingPetted;
			return;
		}
		// Petting has just ended, so the pig rests 1–3 s before anything else.
		if (_activity == PigActivity.BeingPetted) StartActivity(PigActivity.Rest, Random.Range(1f, 3f));

		if (_activity == PigActivity.Come)
		{
			UpdateCome(owner, ownerFeet);
			return;
		}

		if (UpdateCampfire(owner, dt)) return;

		// Following starts only beyond Def.FollowStartDistance. It then continues until the pig is
		// close to FollowStopDistance, giving a gap between the two.
		if (distance > Def.FollowStartDistance && _activity != PigActivity.Follow)
			StartActivity(PigActivity.Follow, 30f);

		if (_activity == PigActivity.Follow)
		{
			// The target lies on the line from the owner to the pig at FollowStopDistance, shifted
			// 0.4 m to the pig's side. The pig rests once within 0.25 m past that distance.
			Vector3 away = distance > 0.01f ? fromOwner / distance : RandomFlatDirection();
			_target = ownerFeet + away * Def.FollowStopDistance + SideOffset(away);
			if (distance <= Def.FollowStopDistance + 0.25f)
				StartActivity(PigActivity.Rest, Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));
			return;
		}

		// Begging needs a holder of acceptable food and a calm activity. Walking, following or
		// investigating pigs ignore food.
		bool begging = _foodHolder != null && _foodNearby is FoodVerdict.Accepted or FoodVerdict.Favourite
			&& _activity is PigActivity.Rest or PigActivity.Wander or PigActivity.Beg;
		if (begging)
		{
			Vector3 holderFeet = _foodHolder.data.isGrounded ? _foodHolder.data.groundPos : _foodHolder.Center;
			Vector3 fromHolder = transform.position - holderFeet;
			fromHolder.y = 0f;
			if (_activity != PigActivity.Beg) StartActivity(PigActivity.Beg, 2f);
			else _activityUntil = Time.time + 2f;
			// The pig walks to 0.75 m from the holder's feet. Within 0.95 m it stays put, which
			// keeps it from shuffling at the edge.
			_target = fromHolder.magnitude > 0.95f ? holderFeet + fromHolder.normalized * 0.75f : transform.position;
			return;
		}
		if (_activity == PigActivity.Beg)
			StartActivity(PigActivity.Rest, Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));

		// Closer than 70% of personal space, the pig backs off to PersonalSpace + 0.4 m from the
		// owner.
		if (distance < Def.PersonalSpace * 0.7f
			&& _activity is not (PigActivity.StepAside or PigActivity.Cuddle or PigActivity.Beg))
		{
			Vector3 away = distance > 0.05f ? fromOwner / distance : RandomFlatDirection();
			_target = ownerFeet + away * (Def.PersonalSpace + 0.4f);
			StartActivity(PigActivity.StepAside, 1.5f);
			return;
		}

		foreach (GuineaPig other in All)
		{
			if (other == this || other == null) continue;
			Vector3 apart = transform.position - other.transform.position;
			apart.y = 0f;
			// Only a standing, resting pig moves aside, so lying pigs may cuddle up together.
			if (apart.sqrMagnitude < PigSpacing * PigSpacing && _activity == PigActivity.Rest && !IsLying)
			{
				_target = transform.position + (apart.sqrMagnitude > 0.0001f ? apart.normalized : RandomFlatDirection()) * 0.5f;
				StartActivity(PigActivity.StepAside, 1f);
				return;
			}
		}

		// Below this line new choices are made only after the current activity has run out.
		if (Time.time < _activityUntil) return;

		// A nap keeps the pig lying by stretching the activity to the nap's end.
		if (IsLying && Time.time < _napUntil)
		{
			_activityUntil = _napUntil;
			return;
		}

		// Cuddles need the cooldown over and a roll under Def.Affection. A failed cuddle attempt
		// falls through to curiosity.
		if (_activity == PigActivity.Rest && Time.time >= _nextCuddle && Random.value < Def.Affection
			&& TryStartCuddle(owner, ownerFeet, fromOwner, distance))
			return;

		// Curiosity decides whether a resting pig moves at all. Inquisitiveness then picks
		// sniffing an object over wandering.
		if (_activity == PigActivity.Rest && Random.value < Def.Curiosity)
		{
			if (Time.time >= _nextSniffTrip && Random.value < Def.Inquisitiveness && TryStartInvestigating(ownerFeet))
				return;
			_target = PickWanderPoint(ownerFeet);
			StartActivity(PigActivity.Wander, 6f);
			return;
		}

		StartActivity(PigActivity.Rest, Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));
	}

	private void StartActivity(PigActivity activity, float seconds)
	{
		// Rest following Rest keeps the rest timer running, so a string of short rests still leads
		// to lying down.
		if (activity != PigActivity.Rest || _activity != PigActivity.Rest) _restTime = 0f;
		_activity = activity;
		_activityUntil = Time.time + seconds;
		_stuckTime = 0f;
		_arrived = false;
		// Each new activity picks a fresh look direction within 70° of the current heading.
		_lookYaw = _yaw + Random.Range(-70f, 70f);
	}

	private bool ShouldRun(float distanceToOwner)
	{
		return _activity == PigActivity.Follow && distanceToOwner > RunDistance;
	}

	private float MoveSpeed(Character owner, float distanceToOwner)
	{
		bool run = ShouldRun(distanceToOwner);
		// Walking speed is fixed; only running speeds up to keep pace.
		float speed = (run ? RunSpeed : WalkSpeed) * Def.SpeedMultiplier;
		if (!run) return speed;

		// Far behind a moving owner: speed up to keep pace.
		Vector3 ownerVelocity = owner.data.avarageVelocity;
		ownerVelocity.y = 0f;
		// The catch-up speed is the largest of run speed, 1.2 × owner speed + 0.5, and 0.3 ×
		// distance, capped at MaxCatchUpSpeed. It is blended in between 7 m and 15 m. Example: at
		// 11 m with the owner at 5 m/s, catchUp is 6.5 and the blend 0.5 gives 4.85.
		float catchUp = Mathf.Min(Mathf.Max(speed, ownerVelocity.magnitude * 1.2f + 0.5f, distanceToOwner * 0.3f), MaxCatchUpSpeed);
		return Mathf.Lerp(speed, catchUp, Mathf.InverseLerp(RunDistance, 15f, distanceToOwner));
	}

	/// <returns>True while the pig is still on its way.</returns>
	private bool MoveTowards(Vector3 target, float speed, bool run, float dt, float arriveDistance = 0.15f)
	{
		// Takes one ground-snapped step per frame. The step fails when no ground is hit, the slope
		// normal is below 0.55 (steeper than about 57°), or the height changes by more than
		// MaxStepHeight.
		Vector3 toTarget = target - transform.position;
		toTarget.y = 0f;
		float remaining = toTarget.magnitude;
		if (remaining < arriveDistance)
		{
			// Reaching a Wander or StepAside target ends that activity at once, so the pig rests.
			if (_activity is PigActivity.Wander or PigActivity.StepAside)
				StartActivity(PigActivity.Rest, Random.Range(Def.IdleSeconds.x, Def.IdleSeconds.y));
			return false;
		}

		Vector3 direction = toTarget / remaining;
		Vector3 step = direction * Mathf.Min(speed * dt, remaining);
		if (TryGround(transform.position + step, out Vector3 ground, out Vector3 groundNormal)
			&& groundNormal.y >= MinGroundNormalY
			&& Mathf.Abs(ground.y - transform.position.y) <= MaxStepHeight)
		{
			transform.position = ground;
			_stuckTime = 0f;
		}
		else
		{
			_stuckTime += dt;
			// A following pig blocked for over 2.5 s teleports behind the owner if unseen, or
			// regardless after 6.25 s. Any other activity gives up and rests.
			if (_stuckTime > StuckGiveUpSeconds)
			{
				Character owner = Character.localCharacter;
				if (_activity == PigActivity.Follow && owner != null)
				{
					if (!IsSeenByOwner() || _stuckTime > 6.25f)
						CatchUpFromBehind(owner, owner.data.isGrounded ? owner.data.groundPos : owner.Center);
				}
				else
				{
					StartActivity(PigActivity.Rest, Random.Range(1f, 3f));
				}
			}
		}

		// Even a blocked step counts as moving and returns true, so the legs keep walking while
		// the pig pushes against an obstacle.
		State = run ? PigState.Run : PigState.Walk;
		_yaw = Mathf.MoveTowardsAngle(_yaw, Quaternion.LookRotation(direction).eulerAngles.y, 400f * dt);
		return true;
	}

	/// <summary>
	/// On arrival an investigation sniffs for 3.2 s. A cuddle looks up at the owner for 10 s and
	/// shows a message asking for cuddles.
	/// </summary>
	private void Arrive()
	{
		_arrived = true;
		State = PigState.Idle;
		if (_activity == PigActivity.Investigate)
		{
			Gesture(PigGesture.Sniff, 2.6f);
			_activityUntil = Time.time + 3.2f;
			return;
		}

		Gesture(PigGesture.LookUp, 9f);
		_activityUntil = Time.time + 10f;
		PigSummoner.ShowMessage(Lang.ForPig(Def, "msg.wants_cuddle"));
	}

	private bool TryStartCuddle(Character owner, Vector3 ownerFeet, Vector3 fromOwner, float distance)
	{
		Vector3 ownerVelocity = owner.data.avarageVelocity;
		ownerVelocity.y = 0f;
		// Cuddles are offered only when the owner is within 7 m and moving under 0.5 m/s across
		// the ground.
		if (ownerVelocity.magnitude > 0.5f || distance > 7f) return false;

		Vector3 away = distance > 0.05f ? fromOwner / distance : RandomFlatDirection();
		// The cuddle spot is 0.85 m from the owner on the pig's side, on walkable ground within
		// 0.5 m of the owner's height.
		if (!TryGround(ownerFeet + away * 0.85f, out Vector3 spot, out Vector3 spotNormal)
			|| spotNormal.y < MinGroundNormalY
			|| Mathf.Abs(spot.y - ownerFeet.y) > 0.5f)
			return false;

		_target = spot;
		StartActivity(PigActivity.Cuddle, 14f);
		// The next cuddle waits 6–12 minutes.
		_nextCuddle = Time.time + Random.Range(360f, 720f);
		return true;
	}

	private bool TryStartInvestigating(Vector3 ownerFeet)
	{
		// The cooldown is set before searching, so a failed search still waits 25–60 s before the
		// next try.
		_nextSniffTrip = Time.time + Random.Range(25f, 60f);
		float reach = Def.WanderRadius * 1.5f;
		var candidates = new List<(Vector3 position, float approach, UnityEngine.Object thing)>();

		void Consider(UnityEngine.Object thing, Vector3 position, float approach)
		{
			// Skips the last thing sniffed, so the same object is never chosen twice in a row.
			// Objects must lie within 1.5 × WanderRadius of the owner and 10 m of the pig.
			if (thing == _lastSniffed) return;
			Vector3 fromOwner = position - ownerFeet;
			Vector3 fromPig = position - transform.position;
			fromOwner.y = 0f;
			fromPig.y = 0f;
			if (fromOwner.magnitude < reach && fromPig.magnitude < 10f)
				candidates.Add((position, approach, thing));
		}

		foreach (Item item in Item.ALL_ITEMS)
		{
			// Only items lying on the ground count. Held or carried ones are skipped.
			if (item != null && item.itemState == ItemState.Ground)
				Consider(item, item.transform.position, 0.35f);
		}
		foreach (Luggage luggage in Luggage.ALL_LUGGAGE)
		{
			if (luggage != null)
				Consider(luggage, luggage.transform.position, 0.75f);
		}

		if (candidates.Count == 0) return false;

		// One candidate is picked at random. The approach spot is on the pig's side of it, 0.35 m
		// from an item or 0.75 m from luggage.
		var (thingPosition, approachDistance, chosen) = candidates[Random.Range(0, candidates.Count)];
		Vector3 away = transform.position - thingPosition;
		away.y = 0f;
		away = away.sqrMagnitude > 0.01f ? away.normalized : RandomFlatDirection();
		// The walk is dropped when the approach spot is steep or more than 0.6 m above or below
		// the object.
		if (!TryGround(thingPosition + away * approachDistance, out Vector3 spot, out Vector3 spotNormal)
			|| spotNormal.y < MinGroundNormalY
			|| Mathf.Abs(spot.y - thingPosition.y) > 0.6f)
			return false;

		_target = spot;
		_sniffTarget = thingPosition;
		_lastSniffed = chosen;
		StartActivity(PigActivity.Investigate, 12f);
		return true;
	}

	private void Rest(Character owner, float dt)
	{
		_restTime += dt;
		switch (State)
		{
			case PigState.Idle:
				// By a campfire the pig lies down after 1.5 s instead of Def.LieDownAfter. The nap
				// there lasts 120–240 s.
				if (_restTime > (_campfire != null ? 1.5f : Def.LieDownAfter) && Time.time >= _standUpUntil)
				{
					State = PigState.Lying;
					_lyingTime = 0f;
					_sleepRolled = false;
					_napUntil = Time.time + (_campfire != null
						? Random.Range(120f, 240f)
						: Random.Range(Def.NapSeconds.x, Def.NapSeconds.y));
					// Extends the activity so ChooseActivity does not end the rest before the nap
					// is over.
					_activityUntil = Mathf.Max(_activityUntil, _napUntil);
				}
				break;
			case PigState.Lying:
				_lyingTime += dt;
				if (!_sleepRolled && _lyingTime > Def.SleepAfter)
				{
					_sleepRolled = true;
					// The sleep roll happens once per lie-down after Def.SleepAfter seconds. By a
					// fire it succeeds 85% of the time.
					if (Random.value < (_campfire != null ? 0.85f : Def.SleepChance)) State = PigState.Sleeping;
				}
				break;
		}

		if (_campfire != null)
		{
			// By a campfire the pig slowly turns to face the fire instead of looking around.
			FaceTowards(_campfire.transform.position, 90f, dt);
			return;
		}
		if (State == PigState.Idle) LookAround(owner.Center, dt);
	}

	private void LookAround(Vector3 ownerPosition, float dt)
	{
		// On average about one new look direction every four seconds. Half the time it looks at
		// the owner, otherwise within 80° of its current heading.
		if (Random.value < dt * 0.25f)
		{
			Vector3 toOwner = ownerPosition - transform.position;
			toOwner.y = 0f;
			_lookYaw = Random.value < 0.5f && toOwner.sqrMagnitude > 0.01f
				? Quaternion.LookRotation(toOwner).eulerAngles.y
				: _yaw + Random.Range(-80f, 80f);
		}
		_yaw = Mathf.MoveTowardsAngle(_yaw, _lookYaw, 70f * dt);
	}

	private void FaceTowards(Vector3 point, float degreesPerSecond, float dt)
	{
		Vector3 flat = point - transform.position;
		flat.y = 0f;
		if (flat.sqrMagnitude > 0.01f)
			_yaw = Mathf.MoveTowardsAngle(_yaw, Quaternion.LookRotation(flat).eulerAngles.y, degreesPerSecond * dt);
	}

	private static bool OwnerIsBusyClimbing(Character owner)
	{
		CharacterData data = owner.data;
		// Being airborne counts only after 1.2 s without ground, so ordinary jumps do not put the
		// pig in the backpack.
		return data.isClimbing || data.isRopeClimbing || data.isVineClimbing || data.passedOut
			|| !data.isGrounded && data.sinceGrounded > 1.2f;
	}

	private Vector3 SideOffset(Vector3 away)
	{
		// The offset is 0.4 m, perpendicular to the owner-pig line and towards the pig's own side.
		Vector3 side = Vector3.Cross(Vector3.up, away);
		return side * (_leftSide ? 0.4f : -0.4f);
	}

	private Vector3 PickWanderPoint(Vector3 ownerFeet)
	{
		// Tries up to six random points within WanderRadius of the owner. If all fail, it returns
		// the current position, which ends the Wander on its first step.
		for (int i = 0; i < 6; i++)
		{
			Vector2 flat = Random.insideUnitCircle * Def.WanderRadius;
			Vector3 candidate = ownerFeet + new Vector3(flat.x, 0f, flat.y);

			// Never right where the owner is standing.
			if ((candidate - ownerFeet).magnitude < Def.PersonalSpace) continue;
			if (TryGround(candidate, out Vector3 point, out Vector3 normal) && normal.y >= MinGroundNormalY)
				return point;
		}

		return transform.position;
	}

	private static Vector3 RandomFlatDirection()
	{
		// A near-zero random vector cannot be normalised, so it falls back to world forward.
		Vector2 flat = Random.insideUnitCircle.normalized;
		return flat.sqrMagnitude > 0.5f ? new Vector3(flat.x, 0f, flat.y) : Vector3.forward;
	}

	#endregion

	#region Backpack and hops

	private void UpdateHopOut(Character owner, float dt)
	{
		CharacterData data = owner.data;
		// The owner counts as settled when grounded, not climbing, and moving under 2.5 m/s. Any
		// unsettled frame restarts the count.
		bool settled = !OwnerIsBusyClimbing(owner) && data.isGrounded && data.avarageVelocity.magnitude < 2.5f;
		_settledTime = settled ? _settledTime + dt : 0f;

		Campfire fire = NearestLitCampfire(owner.Center, 12f);
		bool flatGround = data.groundNormal.y > 0.8f;
		// With a lit fire within 12 m the pig leaves after 1 s plus HopOutDelay. Otherwise it
		// needs 3 s plus the delay and nearly flat ground (normal y above 0.8).
		float wait = (fire != null ? 1f : 3f) + Def.HopOutDelay;
		if (_settledTime >= wait && (fire != null || flatGround)) HopOut(owner, fire);
	}

	private void HopOut(Character owner, Campfire fire)
	{
		Vector3 landing;
		if (fire != null)
		{
			ChooseCampfireSpot(owner, fire);
			landing = _campfireSpot;
		}
		else
		{
			landing = LandingBesideOwner(owner);
		}

		// The hop starts from the seat top when a seat is found, otherwise from the owner's
		// centre.
		Vector3 from = BackpackSeat.TryGet(owner, _size / 1.3f, out BackpackSeat seat) ? seat.Top : owner.Center;
		StartHopArc(from, landing);
		_settledTime = 0f;
		photonView.RPC(nameof(RPC_React), RpcTarget.All, (byte)Reaction.HopOut);
	}

	private void StartHopArc(Vector3 from, Vector3 to)
	{
		_hopFrom = from;
		_hopTo = to;
		_hopTime = 0f;
		// Duration grows with distance, 0.35 + 0.12 s per metre, clamped to 0.4–0.8 s. A 2 m hop
		// takes 0.59 s.
		_hopDuration = Mathf.Clamp(0.35f + Vector3.Distance(from, to) * 0.12f, 0.4f, 0.8f);
		transform.position = from;
		_lastPosition = from;
		State = PigState.Idle;
		Vector3 flat = to - from;
		flat.y = 0f;
		// The pig turns at once to face where it jumps.
		if (flat.sqrMagnitude > 0.01f) _yaw = Quaternion.LookRotation(flat).eulerAngles.y;
	}

	private void UpdateHopArc(Character owner, float dt)
	{
		_hopTime += dt;
		float t = Mathf.Clamp01(_hopTime / _hopDuration);
		if (_hopIntoBasket && BackpackSeat.TryGet(owner, _size / 1.3f, out BackpackSeat seat))
			_hopTo = seat.Top; // the pack may have moved during the jump — aim fresh each frame
		// Straight-line travel plus a parabola of 1.2 × t × (1 − t), which peaks 0.3 m above the
		// line halfway through.
		transform.position = Vector3.Lerp(_hopFrom, _hopTo, t) + Vector3.up * (1.2f * t * (1f - t));
		ApplyRotation();

		// Landing in the pack clears any campfire so the next hop-out chooses anew.
		if (t >= 1f && _hopIntoBasket)
		{
			_hopTime = -1f;
			_hopIntoBasket = false;
			State = PigState.InBackpack;
			_settledTime = 0f;
			_campfire = null;
			return;
		}
		if (t >= 1f)
		{
			_hopTime = -1f;
			// Landing snaps to ground near the target and starts a short rest.
			PlaceNear(_hopTo, owner);
			// A shy pig sniffs around its new spot.
			if (Def.Curiosity < 0.4f) Gesture(PigGesture.Sniff, 2f);
		}
	}

	private Vector3 LandingBesideOwner(Character owner)
	{
		Vector3 ownerGround = owner.data.groundPos;
		Vector3 behind = -OwnerLookFlat(owner);
		Vector3 side = Vector3.Cross(Vector3.up, behind) * (_leftSide ? 1f : -1f);

		// Landing spots are tried in order: behind and to the pig's side, to its side, further
		// behind, then the other side. Each must be walkable and within 0.5 m of the owner's
		// ground height.
		foreach (Vector3 around in new[] { behind * 0.6f + side, side * 1.2f, behind * 1.2f + side * 0.4f, -side })
		{
			if (TryGround(ownerGround + around, out Vector3 spot, out Vector3 spotNormal)
				&& spotNormal.y >= MinGroundNormalY
				&& Mathf.Abs(spot.y - ownerGround.y) < 0.5f)
				return spot;
		}

		// If no spot fits, it lands at a random direction at FollowStopDistance. PlaceNear then
		// snaps that to ground.
		return ownerGround + RandomFlatDirection() * Def.FollowStopDistance;
	}

	private void CatchUpFromBehind(Character owner, Vector3 ownerFeet)
	{
		Vector3 behind = -OwnerLookFlat(owner);
		Vector3 side = Vector3.Cross(Vector3.up, behind) * (_leftSide ? 1f : -1f);
		// Spots from 6 m behind to 2 m behind, mixing both sides. The first walkable spot within
		// 1.2 m of the owner's height wins.
		Vector3[] candidates =
		{
			behind * 6f + side,             behind * 4.5f - side * 1.5f,
			behind * 3f + side * 2.5f,      side * 3f,
			-side * 3f,                     behind * 2f,
		};

		foreach (Vector3 offset in candidates)
		{
			if (!TryGround(ownerFeet + offset, out Vector3 spot, out Vector3 spotNormal)) continue;
			if (spotNormal.y < MinGroundNormalY || Mathf.Abs(spot.y - ownerFeet.y) >= 1.2f) continue;

			transform.position = spot;
			_lastPosition = spot;
			State = PigState.Idle;
			StartActivity(PigActivity.Follow, 30f);
			Plugin.Verbose($"{Def.Key} caught up from behind");
			return;
		}

		// Without a fitting spot the pig is placed FollowStopDistance straight behind the owner.
		PlaceNear(ownerFeet + behind * Def.FollowStopDistance, owner);
	}

	private static Vector3 OwnerLookFlat(Character owner)
	{
		// Uses the flat look direction, then the character's forward, then world forward,
		// whichever is first non-zero on the XZ plane.
		Vector3 look = owner.data.lookDirection_Flat;
		look.y = 0f;
		if (look.sqrMagnitude < 0.01f) look = owner.transform.forward;
		look.y = 0f;
		return look.sqrMagnitude > 0.01f ? look.normalized : Vector3.forward;
	}

	private bool IsSeenByOwner()
	{
		// Without a main camera the pig counts as unseen, which allows a teleport.
		Camera cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
		if (cam == null) return false;

		Vector3 centre = _visual != null ? _visual.Center : transform.position;
		Vector3 viewport = cam.WorldToViewportPoint(centre);
		// Visible means in front of the camera within 80 m, inside the view with a 5% margin, and
		// with no ground-mask geometry between the camera and the pig.
		if (viewport.z <= 0f || viewport.z > 80f
			|| viewport.x < -0.05f || viewport.x > 1.05f
			|| viewport.y < -0.05f || viewport.y > 1.05f)
			return false;

		return !Physics.Linecast(cam.transform.position, centre, GroundMask, QueryTriggerInteraction.Ignore);
	}

	#endregion

	#region Campfire

	/// <summary>
	/// Returns true while the campfire controls the pig. ChooseActivity then skips following,
	/// begging and wandering.
	/// </summary>
	private bool UpdateCampfire(Character owner, float dt)
	{
		if (_campfire != null)
		{
			// The pig drops the fire once it goes out or the owner moves more than 9 m from it,
			// and the fire's rest ends with it.
			bool near = (owner.Center - _campfire.transform.position).sqrMagnitude < 81f;
			if (!_campfire.Lit || !near)
			{
				_campfire = null;
				if (_activity == PigActivity.Rest) _activityUntil = Time.time;
				return false;
			}
		}
		else
		{
			// Joining a fire needs a lit one within 6 m and the owner standing still, under 1 m/s,
			// for 2 s plus HopOutDelay.
			Campfire fire = NearestLitCampfire(owner.Center, 6f);
			bool ownerStill = owner.data.isGrounded && owner.data.avarageVelocity.magnitude < 1f;
			_settledTime = fire != null && ownerStill ? _settledTime + dt : 0f;
			if (fire == null || _settledTime < 2f + Def.HopOutDelay) return false;
			ChooseCampfireSpot(owner, fire);
		}

		Vector3 toSpot = _campfireSpot - transform.position;
		toSpot.y = 0f;
		// Outside 0.35 m of its fire spot the pig wanders there. The Wander is restarted only if
		// its target differs from the spot.
		if (toSpot.sqrMagnitude > 0.1225f)
		{
			if (_activity != PigActivity.Wander || (_target - _campfireSpot).sqrMagnitude > 0.01f)
			{
				_target = _campfireSpot;
				StartActivity(PigActivity.Wander, 10f);
			}
		}
		else if (_activity != PigActivity.Rest)
		{
			// At the spot it rests indefinitely, until the checks above drop the fire.
			StartActivity(PigActivity.Rest, 9999f);
		}
		return true;
	}

	private void ChooseCampfireSpot(Character owner, Campfire fire)
	{
		_campfire = fire;
		Vector3 firePosition = fire.transform.position;
		Vector3 towardsOwner = owner.Center - firePosition;
		towardsOwner.y = 0f;
		if (towardsOwner.sqrMagnitude < 0.01f) towardsOwner = Vector3.forward;

		float side = _leftSide ? 1f : -1f;
		// The spot is 1–1.35 m from the fire, turned 35–70° from the owner's direction towards the
		// pig's side. It keeps the unchecked point when no ground is found.
		Vector3 direction = Quaternion.Euler(0f, side * Random.Range(35f, 70f), 0f) * towardsOwner.normalized;
		Vector3 around = firePosition + direction * Random.Range(1f, 1.35f);
		_campfireSpot = TryGround(around, out Vector3 spot, out _) ? spot : around;
	}

	private static Campfire NearestLitCampfire(Vector3 from, float radius)
	{
		Campfire nearest = null;
		// Only fires strictly inside the radius count; the best squared distance shrinks as closer
		// ones are found.
		float best = radius * radius;
		foreach (Campfire fire in Campfire.ALL_CAMPFIRES)
		{
			if (fire == null || !fire.Lit) continue;
			float sqr = (fire.transform.position - from).sqrMagnitude;
			if (sqr < best)
			{
				nearest = fire;
				best = sqr;
			}
		}
		return nearest;
	}

	#endregion

	#region Ground

	private void PlaceNear(Vector3 point, Character owner)
	{
		// Ground under the point is used first. For a dead owner the raw point is used; otherwise
		// ground under the owner, then the owner's centre.
		Vector3 spot = TryGround(point, out Vector3 ground, out _)
			? ground
			: owner.data.dead
				? point
				: TryGround(owner.Center, out ground, out _) ? ground : owner.Center;
		transform.position = spot;
		_lastPosition = spot;
		State = PigState.Idle;
		StartActivity(PigActivity.Rest, Random.Range(1f, 3f));
	}

	/// <returns>True when ground was found below <paramref name="around"/>.</returns>
	private static bool TryGround(Vector3 around, out Vector3 point, out Vector3 normal)
	{
		// The ray starts 1.2 m above the point and reaches 4 m down, so ground from 1.2 m above to
		// 2.8 m below is found. On a miss the point and an upward normal are returned.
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

	#endregion

	#region Client sync

	public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
	{
		// Written and read in the same order: position, yaw, state byte, trust byte, stretched
		// flag.
		if (stream.IsWriting)
		{
			stream.SendNext(transform.position);
			stream.SendNext(_yaw);
			stream.SendNext((byte)State);
			// Trust is sent as a byte. For example, 0.4 becomes 102 and reads back as 102 / 255 =
			// 0.4.
			stream.SendNext((byte)Mathf.RoundToInt(Mathf.Clamp01(_trust) * 255f));
			stream.SendNext(_stretched);
		}
		else
		{
			_netPosition = (Vector3)stream.ReceiveNext();
			_netYaw = (float)stream.ReceiveNext();
			var received = (PigState)(byte)stream.ReceiveNext();

			// Leaving the backpack: snap to the synced spot instead of gliding there.
			if (State == PigState.InBackpack && received != PigState.InBackpack)
				transform.position = _lastPosition = _netPosition;
			State = received;

			_trust = (byte)stream.ReceiveNext() / 255f;
			_stretched = (bool)stream.ReceiveNext();
		}
	}

	private void FollowNetworkState(float dt)
	{
		// More than 5 m off (25 squared) snaps to the synced spot. Otherwise the pig closes about
		// 18% of the gap per frame at 60 fps, independent of frame rate.
		if ((transform.position - _netPosition).sqrMagnitude > 25f)
			transform.position = _netPosition;
		else
			transform.position = Vector3.Lerp(transform.position, _netPosition, 1f - Mathf.Exp(-12f * dt));

		_yaw = Mathf.LerpAngle(_yaw, _netYaw, 1f - Mathf.Exp(-10f * dt));
		ApplyRotation();
	}

	private void ApplyRotation()
	{
		Quaternion yaw = Quaternion.Euler(0f, _yaw, 0f);
		// Tilt partly with the ground under the pig.
		if (State != PigState.InBackpack && TryGround(transform.position, out _, out Vector3 normal))
			yaw = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, normal), 0.6f) * yaw;
		// Rotation is eased each frame instead of set, so yaw and tilt changes look smooth.
		transform.rotation = Quaternion.Slerp(transform.rotation, yaw, 1f - Mathf.Exp(-14f * Time.deltaTime));
	}

	#endregion

	#region Reactions

	/// <summary>
	/// Reactions run on every client including the sender, through RPC_React.
	/// </summary>
	public void React(Reaction reaction)
		=> photonView.RPC(nameof(RPC_React), RpcTarget.All, (byte)reaction);

	internal void Gesture(PigGesture gesture, float seconds)
		=> photonView.RPC(nameof(RPC_Gesture), RpcTarget.All, (byte)gesture, seconds);

	/// <summary>
	/// Gesture visuals and sounds for every client. Chatter and RumbleStrut are only ever received
	/// here and sent elsewhere.
	/// </summary>
	[PunRPC]
	private void RPC_Gesture(byte gesture, float seconds)
	{
		if (!_initialized) return;

		var g = (PigGesture)gesture;
		_visual.Gesture(g, seconds);
		switch (g)
		{
			case PigGesture.Chatter:
				_audio.Play(PigSound.Chatter, 0.75f);
				break;
			case PigGesture.RumbleStrut:
				_audio.Play(PigSound.Rumble, 0.85f);
				break;
			case PigGesture.LookUp:
				_audio.Play(PigSound.Chirp, 0.6f);
				break;
			case PigGesture.Beg:
				_audio.Play(PigSound.Wheek, 0.9f);
				break;
		}
	}

	/// <summary>Plays <paramref name="reaction"/> on every client.</summary>
	[PunRPC]
	private void RPC_React(byte reaction, PhotonMessageInfo info)
	{
		// Runs on every client. Any client may send it, such as the feeder or petter, and the
		// sender is used for the event and for the side to flee from.
		if (!_initialized) return;

		PlayReaction((Reaction)reaction, info);

		Character sender = info.Sender != null ? PlayerHandler.GetPlayerCharacter(info.Sender) : null;
		// Only the sending client filled _offeredFood and _offeredReason, so other clients report
		// the event without them.
		bool own = info.Sender != null && info.Sender.IsLocal;
		switch ((Reaction)reaction)
		{
			case Reaction.Ate:
			case Reaction.AteFavourite:
				_lastFed = Time.time;
				PigsApi.Tell(reaction == (byte)Reaction.Ate ? PigHappening.Fed : PigHappening.FedFavourite, this, sender,
					null, own ? _offeredFood : null);
				break;
			case Reaction.Refused:
				PigsApi.Tell(PigHappening.Refused, this, sender, null, own ? _offeredFood : null, own ? _offeredReason : null);
				break;
			case Reaction.Petted:
				PigsApi.Tell(PigHappening.Petted, this, sender);
				break;
			case Reaction.HadEnough:
				PigsApi.Tell(PigHappening.HadEnough, this, sender);
				break;
			case Reaction.Nipped:
				PigsApi.Tell(PigHappening.Nipped, this, sender);
				break;
		}

		if (own) _offeredFood = _offeredReason = null;
	}

	private void PlayReaction(Reaction reaction, PhotonMessageInfo info)
	{
		switch (reaction)
		{
			case Reaction.Petted:
			case Reaction.HopOut:
				// Petting and hopping in or out share one small hop and chirp.
				_visual.Hop(1);
				_audio.Play(PigSound.Chirp, 0.6f);
				break;
			case Reaction.Ate:
				_begStreak = 0;
				// GainTrust only changes anything on the owner's machine. Trust then reaches other
				// clients through sync.
				GainTrust(TrustPerFood);
				if (Def.Curiosity < 0.4f)
					_visual.Gesture(PigGesture.Sniff, 1.4f);
				_visual.Hop(3);
				_visual.Chew(3f);
				_audio.Play(PigSound.Munch, 0.9f);
				break;
			case Reaction.AteFavourite:
				_begStreak = 0;
				GainTrust(TrustPerTreat);
				// Popcorn falls back to six hops when the visual declines to play it.
				if (!_visual.Popcorn(3)) _visual.Hop(6);
				_visual.Chew(5f);
				_audio.Play(PigSound.Wheek, 0.9f);
				_audio.Play(PigSound.Munch, 0.85f, 0.5f);
				break;
			case Reaction.Popcorn:
				if (!_visual.Popcorn(3)) _visual.Hop(6);
				_audio.Play(PigSound.Wheek, 0.9f);
				break;
			case Reaction.Refused:
				_visual.Shake();
				_audio.Play(PigSound.Squeak, 0.45f);
				break;
			case Reaction.Nipped:
				_visual.Lunge();
				_audio.Play(PigSound.Squeak, 1f);
				// A nip ends petting at once on every client, not after the 1.5 s timeout.
				_lastPettingSignal = -10f;
				// The owner's machine simulates the pig scurrying away from the petter.
				if (photonView.IsMine) ScurryAwayFrom(SenderPosition(info), 1.6f);
				break;
			case Reaction.HadEnough:
				_audio.Play(PigSound.Squeak, 0.7f);
				_lastPettingSignal = -10f;
				if (photonView.IsMine) ScurryAwayFrom(SenderPosition(info), 1.2f);
				break;
		}
	}

	private void ScurryAwayFrom(Vector3 from, float metres)
	{
		Vector3 away = transform.position - from;
		away.y = 0f;
		// With the sender on top of the pig, a random direction is used.
		away = away.sqrMagnitude > 0.01f ? away.normalized : RandomFlatDirection();
		_target = transform.position + away * metres;
		StartActivity(PigActivity.StepAside, 2f);
	}

	private Vector3 SenderPosition(PhotonMessageInfo info)
	{
		Character sender = info.Sender != null ? PlayerHandler.GetPlayerCharacter(info.Sender) : null;
		// Falls back to the pig's own position when the sender has no character, which makes
		// ScurryAwayFrom pick a random direction.
		return sender != null ? sender.Center : transform.position;
	}

	private static int TrustLevel(float trust)
	{
		// Levels: 0 below 0.3, 1 from 0.3, 2 from 0.6, 3 from 0.9.
		if (trust >= 0.9f) return 3;
		if (trust >= 0.6f) return 2;
		return trust >= 0.3f ? 1 : 0;
	}

	private void GainTrust(float amount)
	{
		if (!photonView.IsMine || !Def.LearnsTrust) return;
		// Capped at 1 and saved through PigSummoner so the owner's next summon starts with it.
		_trust = Mathf.Min(1f, _trust + amount);
		PigSummoner.RememberTrust(Def, _trust);
	}

	#endregion

	#region Petting

	public void SendPetting(float purr, bool active = true)
	{
		// The petter's position is the local character's centre, or the pig's own when there is
		// none.
		Vector3 petterPosition = Character.localCharacter != null ? Character.localCharacter.Center : transform.position;
		SetPettingLocal(purr, petterPosition, active);

		// The sender applies petting locally at once. Others get the purr level as a byte and
		// learn the petter's position from the RPC sender.
		photonView.RPC(nameof(RPC_Petting), RpcTarget.Others,
			(byte)Mathf.RoundToInt(Mathf.Clamp01(purr) * 255f), active);
	}

	[PunRPC]
	private void RPC_Petting(byte purr, bool active, PhotonMessageInfo info)
	{
		if (_initialized) SetPettingLocal(purr / 255f, SenderPosition(info), active);
	}

	private void SetPettingLocal(float purr, Vector3 petterPosition, bool active)
	{
		// An inactive signal ends petting immediately by pushing the last signal time far back.
		_lastPettingSignal = active ? Time.time : -10f;
		_petterPosition = petterPosition;
		SetPurr(active ? purr : 0f);
	}

	private void SetPurr(float purr)
	{
		_audio.PurrLevel = purr;
		_visual.Purr = purr;
	}

	#endregion

	#region Voice

	private void UpdateVoice()
	{
		// A sleeping pig neither begs nor chirps and forgets any food it saw.
		if (State == PigState.Sleeping)
		{
			_foodNearby = FoodVerdict.NotFood;
			return;
		}

		float now = Time.time;

		if (now >= _nextBegCheck)
		{
			_nextBegCheck = now + 0.5f;
			// Food nearby is rechecked every 0.5 s; a riding pig never sees any.
			_foodNearby = State == PigState.InBackpack ? FoodVerdict.NotFood : FoodHeldNearby(out _foodHolder);
		}

		if (_foodNearby is FoodVerdict.Accepted or FoodVerdict.Favourite)
		{
			if (now >= _nextBeg && !_audio.IsTalking)
			{
				_audio.Play(PigSound.Wheek, 0.9f);
				float gap = _foodNearby == FoodVerdict.Favourite
					? Random.Range(2.5f, 5f)
					: Random.Range(4f, 8f);

				// A begging pig repeats less and less often.
				_nextBeg = now + gap * (1f + 0.6f * Mathf.Min(_begStreak, 8));
				_begStreak++;
			}
			return;
		}

		_begStreak = 0;
		if (now >= _nextChirp)
		{
			if (!IsBeingPetted && !_audio.IsTalking) _audio.Play(PigSound.Chirp, 0.6f);
			// Idle chirps come every 15–35 s, scaled from 1.4 × for a shy pig down to 0.8 × for a
			// fully curious one.
			_nextChirp = now + Random.Range(15f, 35f) * Mathf.Lerp(1.4f, 0.8f, Def.Curiosity);
		}
	}

	/// <returns>The best food someone nearby is holding.</returns>
	private FoodVerdict FoodHeldNearby(out Character holder)
	{
		// Only living characters within 3.5 m (12.25 squared) count. A favourite returns at once;
		// otherwise the first acceptable holder found is kept.
		holder = null;
		FoodVerdict best = FoodVerdict.NotFood;

		foreach (var character in Character.AllCharacters)
		{
			if (character == null || character.data.dead) continue;

			var item = character.data.currentItem;
			if (item == null || (character.Center - transform.position).sqrMagnitude > 12.25f) continue;

			FoodVerdict verdict = FoodRules.Evaluate(item);
			if (verdict == FoodVerdict.Favourite) { holder = character; return verdict; }

			if (verdict == FoodVerdict.Accepted && best == FoodVerdict.NotFood)
			{
				best = verdict;
				holder = character;
			}
		}

		return best;
	}

	#endregion

	#region Social

	/// <summary>
	/// Only the owner's machine offers its pig for social scenes. The pig must be on foot, not
	/// hopping or petted, not at a fire, and merely wandering or resting.
	/// </summary>
	internal bool IsFreeForSocial => _initialized && photonView.IsMine && _hopTime < 0f
		&& State != PigState.InBackpack && !IsBeingPetted && _campfire == null
		&& _activity is PigActivity.Wander or PigActivity.Rest;

	internal bool InSocial => _activity == PigActivity.Social;
	internal bool IsLying => State is PigState.Lying or PigState.Sleeping;
	internal bool IsAsleep => State == PigState.Sleeping;
	internal float YawDegrees => _yaw;
	/// <summary>
	/// Body size relative to the riding seat, combining the instance size and Def.Scale.
	/// </summary>
	internal float SizeFactor => _size * Def.Scale / 1.3f;

	internal void BeginSocial()
	{
		// Social scenes last up to 600 s unless EndSocial or a command ends them first. During
		// them SimulateAsOwner leaves movement to the caller.
		StartActivity(PigActivity.Social, 600f);
		if (State is PigState.Lying or PigState.Sleeping)
		{
			State = PigState.Idle;
			_standUpUntil = Time.time + 1.3f;
		}
	}

	internal void EndSocial(float restSeconds)
	{
		// Ends only a social scene still running. A pig already pulled away by a command is left
		// alone.
		if (_activity == PigActivity.Social) StartActivity(PigActivity.Rest, restSeconds);
	}

	/// <returns>True once the pig has reached <paramref name="point"/>.</returns>
	internal bool SocialWalk(Vector3 point, float speedFactor, float dt)
	{
		// Arrival here is within 0.04 m. Speed factors above 1.8 switch the animation to running.
		Vector3 flat = point - transform.position;
		flat.y = 0f;
		if (flat.magnitude < 0.04f) return true;
		if (Time.time < _standUpUntil) return false;
		_socialMoved = MoveTowards(point, WalkSpeed * Def.SpeedMultiplier * speedFactor, speedFactor > 1.8f, dt, 0.02f);
		return false;
	}

	/// <summary>
	/// Turns at 260° per second towards the point.
	/// </summary>
	internal void SocialFace(Vector3 point, float dt) => FaceTowards(point, 260f, dt);

	internal void SocialLieDown(bool sleep, float seconds)
	{
		// Lying follows Rest so the nap deadline is not overwritten by StartActivity's reset.
		StartActivity(PigActivity.Rest, seconds);
		State = sleep ? PigState.Sleeping : PigState.Lying;
		_lyingTime = 0f;
		_sleepRolled = sleep;
		// Set past any lie-down threshold, so Rest lays the pig down again at once if it becomes
		// Idle during this rest.
		_restTime = 99f;
		_napUntil = Time.time + seconds;
		_activityUntil = _napUntil;
	}

	#endregion

	#region IInteractible

	public bool IsInteractible(Character interactor)
	{
		// Petting is offered only on foot, with no petting window open and no jar scene running.
		return CanBePetted && !PettingWindow.IsActive && _jarPhase == JarPhase.None;
	}

	public void Interact(Character interactor)
	{
		// Only the local interactor opens the petting window, and only if it may start.
		if (!interactor.IsLocal || !PettingWindow.CanStart) return;
		Plugin.Verbose($"{interactor.characterName} starts petting {Def.Key}");
		PettingWindow.Begin(this);
	}

	public void HoverEnter() { _visual.SetHighlighted(true); }

	public void HoverExit() { _visual.SetHighlighted(false); }

	public Vector3 Center() => _visual != null ? _visual.Center : transform.position;
	public Transform GetTransform() => transform;

	public string GetInteractionText() => Lang.Get("ui.pet");

	public string GetName() => Def.DisplayName;

	public bool SecondaryInteractOnly => false;

	#endregion

	#region IItemAcceptor

	public bool AllowInteraction()
	{
		// Feeding is blocked while riding, before initialization and during a jar scene.
		return CanBePetted && _jarPhase == JarPhase.None;
	}

	public string GetPrompt() => Lang.Get("ui.feed");

	/// <summary>
	/// Runs on the feeder's client. Food is consumed here, and the owner's client is reached
	/// through reactions or the jar request.
	/// </summary>
	public void AcceptItem(Item item, Character interactor)
	{
		string itemName = item.GetItemName(null);
		FoodVerdict verdict = FoodRules.Evaluate(item);
		Plugin.Verbose($"{interactor.characterName} offers {FoodRules.PrefabName(item)} ({itemName}) to {Def.Key}: {verdict}");

		_offeredFood = itemName;
		bool eats = verdict is FoodVerdict.Accepted or FoodVerdict.Favourite;
		_offeredReason = eats ? null : ReasonKey(verdict);

		if (eats)
		{
			bool favourite = verdict == FoodVerdict.Favourite;
			float trust = _trust;
			bool isJar = item.TryGetComponent(out PeaJarParts itemJar);
			// The jar scene plays only for a favourite food from a jar with more than one use left
			// before this use is consumed. Otherwise the pig just eats.
			bool jarScene = isJar && favourite && PeaJarParts.UsesLeft(item) > 1;
			if (isJar) itemJar.OpenFor(2f);
			IItemAcceptor.ConsumeOneUse(item);
			if (jarScene)
			{
				StartJarSnack(item);
			}
			else
			{
				React(favourite ? Reaction.AteFavourite : Reaction.Ate);
			}
			PigSummoner.ShowMessage(Lang.ForPig(Def, favourite ? "food.ate_favourite" : "food.ate", ("item", itemName)));

			if (Def.LearnsTrust)
			{
				// Compares the level before this feed with the level after its one gain, which on
				// the owner's machine React has already added to _trust. Example: 0.55 plus 0.08
				// gives 0.63, moving from level 1 to 2 and showing the trust.2 message.
				int before = TrustLevel(trust);
				int after = TrustLevel(Mathf.Min(1f, trust + (favourite ? TrustPerTreat : TrustPerFood)));
				if (after > before) PigSummoner.ShowMessage(Lang.ForPig(Def, $"trust.{after}"));
			}
		}
		else
		{
			React(Reaction.Refused);
			PigSummoner.ShowMessage(Lang.FoodRefusal(Def, itemName, verdict));
		}
	}

	/// <summary>Key suffix naming why a feeding was declined.</summary>
	private static string ReasonKey(FoodVerdict verdict)
		=> verdict == FoodVerdict.NotFood ? "not_food" : verdict.ToString().ToLowerInvariant();

	#endregion

	#region Info

	internal PigInfo Info(string language)
	{
		// Same begging test as ChooseActivity, except a sleeping pig never counts as begging.
		bool begging = _foodHolder != null && _foodNearby is FoodVerdict.Accepted or FoodVerdict.Favourite
			&& State != PigState.Sleeping;

		PigDoing doing;
		// The first matching state wins: riding, sleeping, being petted, begging, walking, lying,
		// then idle.
		if (State == PigState.InBackpack) doing = PigDoing.Riding;
		else if (State == PigState.Sleeping) doing = PigDoing.Sleeping;
		else if (IsBeingPetted) doing = PigDoing.BeingPetted;
		else if (begging) doing = PigDoing.Begging;
		else if (State is PigState.Walk or PigState.Run) doing = PigDoing.Walking;
		else if (State == PigState.Lying) doing = PigDoing.Resting;
		else doing = PigDoing.Idle;

		// Custom pigs describe their personality in the requested language; built-in pigs use
		// their own traits text.
		string traits = Def.IsCustom
			? Lang.InLanguage(language, "personality." + Def.Personality.ToString().ToLowerInvariant() + ".desc", Def.Gender)
			: Lang.InLanguage(language, "pig." + Def.Key + ".traits", 'f');

		var result = new PigInfo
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
		};
		// Null until the pig has eaten on this client.
		result.SecondsSinceFed = _lastFed >= 0f ? Time.time - _lastFed : (float?)null;
		result.SecondsSinceSummoned = Time.time - _summonedAt;
		return result;
	}

	#endregion

	#region Pea jar

	/// <summary>
	/// The request goes only to the pig's owner, who alone can run the scene.
	/// </summary>
	private void StartJarSnack(Item jar)
		=> photonView.RPC(nameof(RPC_JarSnackRequest), photonView.Owner, jar.photonView.ViewID);

	[PunRPC]
	private void RPC_JarSnackRequest(int jarViewId)
	{
		if (!photonView.IsMine || !_initialized) return;
		bool free = State != PigState.InBackpack && !IsBeingPetted
			&& _activity != PigActivity.Social && _jarPhase == JarPhase.None;
		if (!free || FindJar(jarViewId) == null)
		{
			// The pig cannot play the scene: it simply eats.
			React(Reaction.AteFavourite);
			return;
		}

		// The scene gets a 30 s activity. CheckJarSnack ends it after JarSceneMaxSeconds anyway.
		StartActivity(PigActivity.JarSnack, 30f);
		if (State is PigState.Lying or PigState.Sleeping)
		{
			State = PigState.Idle;
			_standUpUntil = Time.time + 1.3f;
		}
		SendJarPhase(JarPhase.Approach, jarViewId);
	}

	private void SendJarPhase(JarPhase phase, int jarViewId)
		=> photonView.RPC(nameof(RPC_JarPhase), RpcTarget.All, (byte)phase, jarViewId);

	[PunRPC]
	private void RPC_JarPhase(byte phase, int jarViewId)
	{
		// Every client records the phase, its start time and its own copy of the jar, then plays
		// the phase's one-off effects.
		if (!_initialized) return;

		_jarPhase = (JarPhase)phase;
		_jarPhaseStart = Time.time;
		_jarViewId = jarViewId;
		_jar = FindJar(jarViewId);
		_jar?.SetSnackPhase(_jarPhase);
		Plugin.Verbose($"{Def.Key}: pea jar scene {_jarPhase}" +
			(_jar != null ? $", jar mouth {_jar.Mouth.y - transform.position.y:0.00} m above the pig's feet, nose {_visual.Nose.y - transform.position.y:0.00}, {Vector3.Distance(_jar.Mouth, _visual.Nose):0.00} m apart" : ", no jar"));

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
				_audio.Play(PigSound.Munch, 0.85f);
				break;
			// Ending the scene drops the flake and clears head overrides, so the pig returns to
			// normal visuals.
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
		// Returns null when the view is gone or carries no PeaJarParts.
		if (view is null || !view.TryGetComponent(out PeaJarParts jar)) return null;
		return jar;
	}

	private void UpdateJarSnackOwner(float dt)
	{
		// The mouth counts only while the jar is still held. Losing it during Approach or Poke
		// ends the scene as if eaten.
		float elapsed = Time.time - _jarPhaseStart;
		Vector3? mouth = _jar != null && _jar.IsHeld ? _jar.Mouth : (Vector3?)null;

		if (_jarPhase is JarPhase.Approach or JarPhase.Poke && !mouth.HasValue)
		{
			FinishJarSnack();
			return;
		}

		bool moved = false;
		switch (_jarPhase)
		{
			case JarPhase.Approach:
			{
				Vector3 jarMouth = mouth.Value;
				Vector3 spot = SpotUnder(jarMouth);
				Vector3 toSpot = spot - transform.position;
				toSpot.y = 0f;
				// The pig is at its spot within 0.04 m. Until then it walks there, after which it
				// turns to face the mouth.
				bool there = toSpot.magnitude < 0.04f;
				if (!there && Time.time >= _standUpUntil)
					moved = MoveTowards(spot, WalkSpeed * Def.SpeedMultiplier, false, dt, 0.03f);
				else
					FaceTowards(jarMouth, 300f, dt);

				// Example: the mouth 0.3 m above the feet is low enough after 0.9 s at the spot. A
				// high jar still moves on after 3 s there, or after 4 s regardless.
				bool lowEnough = jarMouth.y - transform.position.y < JarLowEnough;
				if (elapsed > JarApproachSeconds
					|| there && elapsed > JarMinApproachSeconds && (lowEnough || elapsed > JarWaitSeconds))
					SendJarPhase(JarPhase.Poke, _jarViewId);
				break;
			}

			case JarPhase.Poke:
			{
				Vector3 jarMouth = mouth.Value;
				Vector3 toSpot = SpotUnder(jarMouth) - transform.position;
				toSpot.y = 0f;
				// During Poke the pig creeps at most 0.06 m per second towards its spot, only over
				// walkable steps.
				if (toSpot.magnitude > 0.02f
					&& TryGround(transform.position + Vector3.ClampMagnitude(toSpot, JarCreepSpeed * dt), out Vector3 ground, out Vector3 groundNormal)
					&& groundNormal.y >= MinGroundNormalY
					&& Mathf.Abs(ground.y - transform.position.y) <= MaxStepHeight)
					transform.position = ground;
				FaceTowards(jarMouth, 300f, dt);
				if (elapsed > JarPokeSeconds) SendJarPhase(JarPhase.Back, _jarViewId);
				break;
			}

			case JarPhase.Back:
			{
				// Back moves straight away from the current heading, again only over walkable
				// ground.
				Vector3 backwards = Quaternion.Euler(0f, _yaw, 0f) * Vector3.back;
				Vector3 next = transform.position + backwards * (JarBackMetres / JarBackSeconds * dt);
				if (TryGround(next, out Vector3 ground, out Vector3 groundNormal)
					&& groundNormal.y >= MinGroundNormalY
					&& Mathf.Abs(ground.y - transform.position.y) <= MaxStepHeight)
					transform.position = ground;
				if (elapsed > JarBackSeconds) SendJarPhase(JarPhase.Nibble, _jarViewId);
				break;
			}

			case JarPhase.Nibble:
				if (elapsed > JarNibbleSeconds) FinishJarSnack();
				break;
		}

		if (!moved && State is PigState.Walk or PigState.Run) State = PigState.Idle;
	}

	private void CheckJarSnack()
	{
		// Owner-side watchdog. It ends the scene and feeds the pig if the activity changed, the
		// pig went into the backpack, or the scene ran over 25 s.
		if (_jarPhase == JarPhase.None) return;

		if (_activity != PigActivity.JarSnack || State == PigState.InBackpack
			|| Time.time - _jarSceneStart > JarSceneMaxSeconds)
		{
			Plugin.Verbose($"{Def.Key}: pea jar scene called off in {_jarPhase}");
			SendJarPhase(JarPhase.None, _jarViewId);
			React(Reaction.AteFavourite);
		}
	}

	private void FinishJarSnack()
	{
		// Feeding comes through AteFavourite once the scene ends, then a 2–4 s rest.
		SendJarPhase(JarPhase.None, _jarViewId);
		React(Reaction.AteFavourite);
		StartActivity(PigActivity.Rest, Random.Range(2f, 4f));
	}

	/// <summary>Where the pig stands so its nose is right below the jar's mouth.</summary>
	private Vector3 SpotUnder(Vector3 mouth)
	{
		// The spot lies on the pig's side of the mouth, at NoseReach from the point below it. With
		// the pig directly under the mouth it keeps its current facing.
		Vector3 flat = mouth - transform.position;
		flat.y = 0f;
		Vector3 direction = flat.sqrMagnitude > 0.0001f ? flat.normalized : transform.forward;
		return new Vector3(mouth.x, transform.position.y, mouth.z) - direction * NoseReach();
	}

	private float NoseReach()
	{
		// Horizontal nose distance from the feet, clamped to 0.08–0.3 m.
		Vector3 flat = _visual.Nose - transform.position;
		flat.y = 0f;
		return Mathf.Clamp(flat.magnitude, 0.08f, 0.3f);
	}

	private void UpdateJarSnackVisuals()
	{
		// Runs on every client each frame, overriding the look target, begging pose and head pitch
		// set earlier in Update.
		if (_jarPhase == JarPhase.None) return;

		// Non-owners end a stuck scene themselves 25 s after the last phase change, without
		// sending anything.
		if (!photonView.IsMine && Time.time - _jarPhaseStart > JarSceneMaxSeconds)
		{
			RPC_JarPhase((byte)JarPhase.None, _jarViewId);
			return;
		}

		float elapsed = Time.time - _jarPhaseStart;
		Vector3? mouth = _jar != null ? _jar.Mouth : (Vector3?)null;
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
					// Uses the nose height without the current lift, so the reach does not feed
					// back into itself.
					Vector3 restingNose = _visual.Nose - Vector3.up * _visual.CurrentReachUp;
					// The lift aims 0.015 m below the mouth and is clamped to 0–0.08 m.
					float lift = mouth.Value.y - 0.015f - restingNose.y;
					_visual.ReachUp = Mathf.Clamp(lift, 0f, JarMaxReachUp);
					Vector3 toMouth = mouth.Value - _visual.Nose;
					float flatDistance = new Vector2(toMouth.x, toMouth.z).magnitude;
					// Pitch points from the nose to the mouth, clamped to −15°…35°. The flat
					// distance is kept at 0.02 m or more to avoid a vertical spike.
					_visual.HeadPitchOverride = Mathf.Clamp(Mathf.Atan2(toMouth.y, Mathf.Max(flatDistance, 0.02f)) * Mathf.Rad2Deg, -15f, 35f);
				}
				if (elapsed >= JarTakeAt && !_jarFlakeTaken)
				{
					_jarFlakeTaken = true;
					_visual.HoldFlake(PeaJarParts.PigFlakeMesh, _jar != null ? _jar.FlakesMaterial : null);
					_audio.Play(PigSound.Munch, 0.5f);
				}
				break;

			case JarPhase.Back:
				_visual.Begging = false;
				_visual.ReachUp = 0f;
				_visual.HeadPitchOverride = 5f;
				// A Poke too short to reach JarTakeAt still hands the flake over here.
				if (!_jarFlakeTaken)
				{
					_jarFlakeTaken = true;
					_visual.HoldFlake(PeaJarParts.PigFlakeMesh, _jar != null ? _jar.FlakesMaterial : null);
				}
				break;

			case JarPhase.Nibble:
				_visual.LookTarget = null;
				_visual.Begging = false;
				// The head bobs three times a second by ±3° around −6° while the flake shrinks
				// linearly to nothing over the nibble.
				_visual.HeadPitchOverride = -6f + Mathf.Sin(elapsed * Mathf.PI * 2f * 3f) * 3f;
				_visual.SetFlakeLeft(1f - elapsed / JarNibbleSeconds);
				break;
		}
	}

	#endregion
}
