/*
 * Runs occasional two-pig scenes among the local player's own pigs. PigSummoner's Update calls
 * Tick every frame. While a scene exists, Tick only advances it and drops it once its Tick returns
 * false. Otherwise, every ten seconds it takes the two most dominant free pigs, checks that they
 * are close to each other and to their owner, and may start a Snuggle or an Argument. Each kind of
 * scene has its own cooldown timestamp and a random roll. Scenes share a phase counter and phase
 * timer from the Scene base class, and each one releases its pigs through EndSocial on its exit
 * paths.
 */
using System;
using System.Linq;
using GuineaPigsAndTreats.Visuals;
using UnityEngine;

namespace GuineaPigsAndTreats.Pigs;

internal static class PigSocial
{
    /// <summary>
    /// Holds the single running scene, so at most one social scene plays at a time.
    /// </summary>
    private static Scene? s_scene;

    // A short look around now and then - each start is a dice roll, no appreciable chance on a
    // two-minute hike.
    private const float CheckInterval = 10f;
    /// <summary>
    /// Rolled once per check after the cooldown has passed, so the wait averages about 1/0.015 ≈ 67
    /// checks, roughly eleven minutes.
    /// </summary>
    private const float ArgumentChance = 0.015f;
    /// <summary>
    /// Multiplied by the other pig's Sociability, so Gerda (0.35) gets 0.035 per check and Frida
    /// (0) never snuggles up at all.
    /// </summary>
    private const float SnuggleChance  = 0.10f;
    /// <summary>
    /// A negative value means the timers are not set yet; the first check fills both.
    /// </summary>
    private static float s_nextArgument = -1f;
    private static float s_nextSnuggle  = -1f;
    /// <summary>
    /// Starts at zero, so the very first Tick runs a check.
    /// </summary>
    private static float s_nextCheck;

    public static void Tick(float dt)
    {
        if (s_scene != null)
        {
            // A false return means the scene has finished and released its pigs, so the slot is
            // cleared for the next check.
            if (!s_scene.Tick(dt)) s_scene = null;
            return;
        }
        var now = Time.time;
        if (now < s_nextCheck) return;
        s_nextCheck = now + CheckInterval;
        if (s_nextArgument < 0)
        {
            // The first argument can come after 8 to 15 minutes, and the first snuggle after 3 to
            // 6 minutes.
            s_nextArgument = now + UnityEngine.Random.Range(480f, 900f);
            s_nextSnuggle  = now + UnityEngine.Random.Range(180f, 360f);
        }

        // Sorted most dominant first, so with Frida (0.8) and Gerda (0.2) Frida is always the
        // boss; any pigs past the first two are ignored.
        var pigs = PigSummoner.MyPigs().Where(p => p.IsFreeForSocial).OrderByDescending(p => p.Def.Dominance).ToList();
        if (pigs.Count < 2) return;
        var boss = pigs[0];
        var other = pigs[1];
        // Only scenes between your own nearby pigs - never someone else's pig or their owner.
        if (Flat(boss.transform.position - other.transform.position).magnitude > 6f ||
            boss.OwnerDistance > 7f || other.OwnerDistance > 7f) return;

        // While the boss lies down, the other pig may come and curl up next to it.
        if (boss.IsLying && !other.IsLying && now >= s_nextSnuggle &&
            UnityEngine.Random.value < other.Def.Sociability * SnuggleChance)
        {
            // The cooldown is pushed back before the scene starts, so a snuggle that fails still
            // counts.
            s_nextSnuggle = now + UnityEngine.Random.Range(240f, 480f);
            s_scene = new Snuggle(boss, other);
            Plugin.Verbose($"Scene: {other.Def.Key} snuggles up to {boss.Def.Key}");
            return;
        }
        // Both pigs must be standing, which keeps an argument from starting while the boss is
        // lying down.
        if (!boss.IsLying && !other.IsLying && now >= s_nextArgument && UnityEngine.Random.value < ArgumentChance)
        {
            s_nextArgument = now + UnityEngine.Random.Range(600f, 1200f);
            s_scene = new Argument(boss, other);
            Plugin.Verbose($"Scene: {boss.Def.Key} and {other.Def.Key} argue about who's the boss");
        }
    }

    /// <summary>
    /// Drops the height so that distances and directions are measured on the ground plane only.
    /// </summary>
    private static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

    /// <summary>
    /// _phaseStart is set when the scene is built, so InPhase counts from scene start until the
    /// first NextPhase resets it.
    /// </summary>
    private abstract class Scene
    {
        private float _phaseStart = Time.time;
        protected int Phase { get; private set; }
        protected float InPhase => Time.time - _phaseStart;

        protected void NextPhase()
        {
            Phase++;
            _phaseStart = Time.time;
        }

        public abstract bool Tick(float dt);
    }

    /// <summary>Two pigs meet nose to nose over who's the boss. Either the other one backs off,
    /// or they chatter, strut round each other and one chases the other away.</summary>
    private sealed class Argument : Scene
    {
        private readonly GuineaPig _boss;
        private readonly GuineaPig _other;
        private readonly Vector3 _centre;
        private readonly Vector3 _axis;
        private readonly bool _givesIn;
        /// <summary>
        /// Assigned when phase 5 ends, before phase 6 first reads them.
        /// </summary>
        private GuineaPig _winner = null!;
        private GuineaPig _loser = null!;
        /// <summary>
        /// Accumulated yaw in degrees for the strut; it only grows during phase 5.
        /// </summary>
        private float _circle;
        private Vector3 _fleeTo;
        private Vector3 _chaseTo;

        public Argument(GuineaPig boss, GuineaPig other, bool? givesIn = null)
        {
            _boss = boss;
            _other = other;
            boss.BeginSocial();
            other.BeginSocial();
            _centre = (boss.transform.position + other.transform.position) * 0.5f;
            var between = Flat(other.transform.position - boss.transform.position);
            // The fallback covers two pigs standing on top of each other, where normalizing a
            // near-zero vector would give no usable direction.
            _axis = between.sqrMagnitude > 0.001f ? between.normalized : Vector3.forward;
            // The other pig backs down in 65% of arguments unless the caller forces the outcome.
            _givesIn = givesIn ?? UnityEngine.Random.value < 0.65f;
        }

        /// <summary>
        /// The boss stands on the -axis side of the centre and the other pig on the +axis side,
        /// each scaled by its size; at radius 0.24 and SizeFactor 1 they end up 0.48 apart.
        /// </summary>
        private Vector3 Spot(GuineaPig pig, float radius)
            => _centre + (pig == _boss ? -_axis : _axis) * (radius * pig.SizeFactor);

        public override bool Tick(float dt)
        {
            // Unity's == treats destroyed pigs as null, so a despawn mid-scene ends it here, and
            // frees the one left.
            if (_boss == null || _other == null) { End(2f, 2f); return false; }
            // Any pig leaving social control, going into a backpack or getting more than 9 from
            // its owner aborts the scene with a short rest.
            if (!_boss.InSocial || !_other.InSocial ||
                _boss.State == PigState.InBackpack || _other.State == PigState.InBackpack ||
                _boss.OwnerDistance > 9f || _other.OwnerDistance > 9f)
            {
                End(2f, 2f);
                return false;
            }

            switch (Phase)
            {
                case 0: // walk up to each other
                {
                    // The result is used as "arrived". The boss walks at 0.8 against the other's
                    // 1, so the challenger covers more of the distance.
                    var bossThere = _boss.SocialWalk(Spot(_boss, 0.24f), 0.8f, dt);
                    var otherThere = _other.SocialWalk(Spot(_other, 0.24f), 1f, dt);
                    if (bossThere) _boss.SocialFace(_other.transform.position, dt);
                    if (otherThere) _other.SocialFace(_boss.transform.position, dt);
                    if (bossThere && otherThere)
                    {
                        NextPhase();
                        _boss.Gesture(PigGesture.Sniff, 1.6f);
                        _other.Gesture(PigGesture.Sniff, 1.6f);
                    }
                    else if (InPhase > 7f)
                    {
                        End(2f, 2f);
                        return false;
                    }
                    break;
                }
                case 1: // sniff
                    FaceEachOther(dt);
                    if (InPhase > 1.7f)
                    {
                        NextPhase();
                        _boss.Gesture(PigGesture.ChinUp, 2.4f);
                    }
                    break;
                case 2: // the boss raises its chin, the other answers
                    FaceEachOther(dt);
                    if (InPhase > 1.3f)
                    {
                        NextPhase();
                        // The answer decides the branch in phase 3: HeadDown to yield, or a ChinUp
                        // back to escalate.
                        _other.Gesture(_givesIn ? PigGesture.HeadDown : PigGesture.ChinUp, _givesIn ? 1.8f : 1.4f);
                    }
                    break;
                case 3:
                    if (_givesIn)
                    {
                        // After 0.9 s of facing, the yielding pig walks to a point 1.6 past the
                        // centre on its own side.
                        if (InPhase > 0.9f) _other.SocialWalk(_centre + _axis * 1.6f, 1.1f, dt);
                        else FaceEachOther(dt);
                        if (InPhase > 3f)
                        {
                            End(UnityEngine.Random.Range(3f, 6f), UnityEngine.Random.Range(2f, 4f));
                            return false;
                        }
                    }
                    else
                    {
                        FaceEachOther(dt);
                        if (InPhase > 1.2f)
                        {
                            NextPhase();
                            _boss.Gesture(PigGesture.Chatter, 1.6f);
                            _other.Gesture(PigGesture.Chatter, 1.6f);
                        }
                    }
                    break;
                case 4: // chatter
                    FaceEachOther(dt);
                    if (InPhase > 1.6f)
                    {
                        NextPhase();
                        _boss.Gesture(PigGesture.RumbleStrut, 3.2f);
                        _other.Gesture(PigGesture.RumbleStrut, 3.2f);
                    }
                    break;
                case 5: // strut round each other
                    // 60 degrees per second, so the 3.2 s strut turns the pair about 192 degrees
                    // around the centre.
                    _circle += dt * 60f;
                    var turn = Quaternion.Euler(0f, _circle, 0f);
                    _boss.SocialWalk(_centre + turn * (-_axis * 0.24f * _boss.SizeFactor), 0.6f, dt);
                    _other.SocialWalk(_centre + turn * (_axis * 0.24f * _other.SizeFactor), 0.6f, dt);
                    if (InPhase > 3.2f)
                    {
                        NextPhase();
                        // The win chance is the boss's share of the summed dominance: Frida 0.8
                        // against Gerda 0.2 gives 0.8. The Max guard prevents a division by zero
                        // when both values are 0.
                        var bossOdds = _boss.Def.Dominance / Mathf.Max(_boss.Def.Dominance + _other.Def.Dominance, 0.01f);
                        var bossWins = UnityEngine.Random.value < bossOdds;
                        _winner = bossWins ? _boss : _other;
                        _loser = bossWins ? _other : _boss;
                        var away = Flat(_loser.transform.position - _winner.transform.position);
                        away = away.sqrMagnitude > 0.001f ? away.normalized : _axis;
                        // The loser flees 2.4 along the winner-to-loser line, while the winner
                        // stops 1.3 along that same line, short of the loser.
                        _fleeTo = _loser.transform.position + away * 2.4f;
                        _chaseTo = _winner.transform.position + away * 1.3f;
                        _loser.Gesture(PigGesture.HeadDown, 1f);
                    }
                    break;
                case 6: // the loser runs, the winner chases
                    _loser.SocialWalk(_fleeTo, 3.2f, dt);
                    _winner.SocialWalk(_chaseTo, 2.6f, dt);
                    if (InPhase > 2.2f)
                    {
                        NextPhase();
                        _loser.Gesture(PigGesture.Groom, 2.9f);
                        _winner.Gesture(PigGesture.ChinUp, 1.5f);
                        // The message differs depending on whether the leading pig kept its place
                        // or was beaten.
                        var key = _winner == _boss ? "social.boss_won" : "social.new_boss";
                        PigSummoner.ShowMessage(Lang.Get(key,
                            ("winner", Lang.PigName(_winner.Def)), ("loser", Lang.PigName(_loser.Def))));
                    }
                    break;
                case 7:
                    if (InPhase > 3.1f)
                    {
                        End(UnityEngine.Random.Range(3f, 6f), UnityEngine.Random.Range(3f, 6f));
                        return false;
                    }
                    break;
            }
            return true;
        }

        private void FaceEachOther(float dt)
        {
            _boss.SocialFace(_other.transform.position, dt);
            _other.SocialFace(_boss.transform.position, dt);
        }

        /// <summary>
        /// Each pig is checked because either one may have despawned; the survivor still gets its
        /// rest time.
        /// </summary>
        private void End(float bossRest, float otherRest)
        {
            if (_boss != null) _boss.EndSocial(bossRest);
            if (_other != null) _other.EndSocial(otherRest);
        }
    }

    /// <summary>The other pig walks over to the lying boss and lies down beside it - unless the
    /// boss sends it away.</summary>
    private sealed class Snuggle : Scene
    {
        private readonly GuineaPig _boss;
        private readonly GuineaPig _other;
        private readonly Vector3 _spot;
        private readonly Vector3 _bossForward;
        private readonly bool _welcome;

        public Snuggle(GuineaPig boss, GuineaPig other)
        {
            _boss = boss;
            _other = other;
            // Only the other pig is taken under social control; the boss keeps lying as it was.
            other.BeginSocial();
            var bossYaw = Quaternion.Euler(0f, boss.YawDegrees, 0f);
            _bossForward = bossYaw * Vector3.forward;
            var side = bossYaw * Vector3.right * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            // The spot is to the boss's left or right at random, 0.26 times the larger of the two
            // size factors.
            _spot = boss.transform.position + side * (0.26f * Mathf.Max(boss.SizeFactor, other.SizeFactor));
            // A sleeping boss always accepts the snuggle; an awake one does only 35% of the time.
            _welcome = boss.IsAsleep || UnityEngine.Random.value < 0.35f;
        }

        public override bool Tick(float dt)
        {
            // Without the other pig there is nothing to release, because the boss was never put
            // into a social state.
            if (_other == null) return false;
            if (_boss == null || !_other.InSocial || _other.State == PigState.InBackpack || _other.OwnerDistance > 9f)
            {
                _other.EndSocial(2f);
                return false;
            }
            // The boss getting up cancels the snuggle only before phase 2; once it has turned the
            // other away, the rejection plays out.
            if (!_boss.IsLying && Phase < 2)
            {
                _other.EndSocial(2f);
                return false;
            }

            switch (Phase)
            {
                case 0: // walk to the boss's side
                    if (_other.SocialWalk(_spot, 0.9f, dt)) NextPhase();
                    else if (InPhase > 10f)
                    {
                        _other.EndSocial(2f);
                        return false;
                    }
                    break;
                case 1:
                    // Faces along the boss's own forward direction, so the pair ends up lying side
                    // by side.
                    _other.SocialFace(_other.transform.position + _bossForward * 2f, dt);
                    if (_welcome)
                    {
                        if (InPhase > 0.8f)
                        {
                            var asleep = _boss.IsAsleep;
                            // The scene ends here without EndSocial, leaving the pig in the 40–90
                            // second lie-down that SocialLieDown starts; the message is shown only
                            // when the boss is asleep.
                            _other.SocialLieDown(asleep, UnityEngine.Random.Range(40f, 90f));
                            if (asleep)
                                PigSummoner.ShowMessage(Lang.Get("social.cuddle",
                                    ("a", Lang.PigName(_other.Def)), ("b", Lang.PigName(_boss.Def))));
                            return false;
                        }
                    }
                    else if (InPhase > 0.6f)
                    {
                        NextPhase();
                        _boss.Gesture(PigGesture.ChinUp, 1.4f);
                    }
                    break;
                case 2: // turned away
                    if (InPhase > 0.9f)
                    {
                        NextPhase();
                        _other.Gesture(PigGesture.HeadDown, 1.2f);
                    }
                    break;
                case 3:
                    // Retreats 1.4 further out from the boss, continuing the line from the boss
                    // through the snuggle spot.
                    _other.SocialWalk(_spot + Flat(_spot - _boss.transform.position).normalized * 1.4f, 1.1f, dt);
                    if (InPhase > 2.5f)
                    {
                        _other.EndSocial(UnityEngine.Random.Range(3f, 6f));
                        return false;
                    }
                    break;
            }
            return true;
        }
    }
}
