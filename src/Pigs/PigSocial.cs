using System.Linq;
using UnityEngine;
using GuineaPigsAndTreats.Visuals;
namespace GuineaPigsAndTreats.Pigs;
/// <summary>
/// Things that have to do with more than one pig at once, and run a little scene of it: a rough and tumble over who's
/// the boss, and a quiet snuggle between two pigs.
/// </summary>
/// <remarks>
/// Scenes only run for the local player's own pigs and use the model's own gestures. A scene stops as soon as a pig
/// is put in the backpack, strays too far from its owner, or is otherwise taken out of the scene.
/// </remarks>
internal static class PigSocial
{
    const float CheckInterval = 10f;
    const float ArgumentChance = 0.015f;
    const float SnuggleChance = 0.1f;

    static float s_nextArgument = -1f;
    static float s_nextSnuggle = -1f;
    static Scene? s_scene;
    static float s_nextCheck;

    /// <summary>Looks for something for the pigs to do with each other, and runs it if there is. Called once a frame.</summary>
    public static void Tick(float dt)
    {
        // While a scene runs it is ticked every frame, and no new scene is looked for.
        if (s_scene != null)
        {
            if (!s_scene.Tick(dt)) s_scene = null;
            return;
        }
        float t = Time.time;
        if (t < s_nextCheck) return;
        s_nextCheck = t + CheckInterval;
        // A value of -1 means the timers aren't set yet. The first check schedules them, so no
        // argument comes before 480 s and no snuggle before 180 s.
        if (s_nextArgument < 0f)
        {
            s_nextArgument = t + Random.Range(480f, 900f); // a quarrel once in a while, not every time they meet
            s_nextSnuggle = t + Random.Range(180f, 360f);
        }

        // Sorting by dominance makes a the more dominant pig. Only the top two free pigs are ever
        // considered.
        var pigs = PigSummoner.MyPigs().Where(p => p.IsFreeForSocial).OrderByDescending(p => p.Def.Dominance).ToList();
        if (pigs.Count < 2) return;
        GuineaPig a = pigs[0], b = pigs[1];
        // Only when they're close together and near their owner.
        if (Flat(a.transform.position - b.transform.position).magnitude > 6f || a.OwnerDistance > 7f || b.OwnerDistance > 7f)
            return;

        // Only b, the less dominant pig, ever walks over. Each check gives it a chance of
        // Sociability × 0.1, so 0.35 gives 3.5% every 10 s.
        if (a.IsLying && !b.IsLying && t >= s_nextSnuggle && Random.value < b.Def.Sociability * SnuggleChance)
        {
            s_nextSnuggle = t + Random.Range(240f, 480f);
            s_scene = new Snuggle(a, b);
            Plugin.Verbose($"Scene: {b.Def.Key} snuggles up to {a.Def.Key}");
            PigsApi.Tell(PigHappening.Snuggle, b, Character.localCharacter, a);
        }
        else if (!a.IsLying && !b.IsLying && t >= s_nextArgument && Random.value < ArgumentChance)
        {
            s_nextArgument = t + Random.Range(600f, 1200f);
            s_scene = new Argument(a, b);
            Plugin.Verbose($"Scene: {a.Def.Key} and {b.Def.Key} argue about who's the boss");
            PigsApi.Tell(PigHappening.Argument, a, Character.localCharacter, b);
        }
    }

    /// <summary>The vector with its height dropped.</summary>
    private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

    // ----- Plays -----

    private abstract class Scene
    {
        protected int Phase { get; private set; }
        protected float InPhase => Time.time - _phaseStart;
        private float _phaseStart = Time.time;
        protected void NextPhase() { Phase++; _phaseStart = Time.time; }
        /// <returns>False when the scene is over.</returns>
        public abstract bool Tick(float dt);
    }

    /// <summary>
    /// Two pigs sniffing each other over and squeaking at each other, and then either the other one backing down, or
    /// both circling each other until one, weighted by dominance, wins and chases the loser off.
    /// </summary>
    private sealed class Argument : Scene
    {
        private readonly GuineaPig _boss;
        private readonly GuineaPig _other;
        private readonly Vector3 _centre;
        private readonly Vector3 _axis;
        private readonly bool _givesIn;
        private GuineaPig _winner = null!;
        private GuineaPig _loser = null!;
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
            Vector3 axis = Flat(other.transform.position - boss.transform.position);
            // Pigs less than about 3 cm apart give no usable direction, so forward is used
            // instead.
            _axis = axis.sqrMagnitude > 0.001f ? axis.normalized : Vector3.forward;
            _givesIn = givesIn ?? Random.value < 0.65f;
        }

        /// <summary>
        /// The boss stands on its own side of the centre and the other on the far side. With
        /// SizeFactor 1 they end up 0.48 apart.
        /// </summary>
        private Vector3 Spot(GuineaPig pig, float radius)
            => _centre + (pig == _boss ? -_axis : _axis) * (radius * pig.SizeFactor);

        public override bool Tick(float dt)
        {
            // A pig destroyed mid-scene ends it for the other. The owner limit here is 9, against 7
            // to start, so a scene begun near the edge isn't cut off at once.
            if (_boss == null || _other == null || !_boss.InSocial || !_other.InSocial || _boss.State == PigState.InBackpack
                || _other.State == PigState.InBackpack || _boss.OwnerDistance > 9f || _other.OwnerDistance > 9f)
            {
                End(2f, 2f);
                return false;
            }

            switch (Phase)
            {
                case 0: // walk over and start sniffing, facing each other
                {
                    // A true result from SocialWalk is taken as arrival, and each pig turns to the
                    // other only after it has arrived.
                    bool a = _boss.SocialWalk(Spot(_boss, 0.24f), 0.8f, dt);
                    bool b = _other.SocialWalk(Spot(_other, 0.24f), 1f, dt);
                    if (a) _boss.SocialFace(_other.transform.position, dt);
                    if (b) _other.SocialFace(_boss.transform.position, dt);
                    if (a && b)
                    {
                        NextPhase();
                        _boss.Gesture(PigGesture.Sniff, 1.6f);
                        _other.Gesture(PigGesture.Sniff, 1.6f);
                    }
                    else if (InPhase > 7f) { End(2f, 2f); return false; } // couldn't get there: no scene this once
                    break;
                }
                case 1: // the boss's squeak at the other one
                    FaceEachOther(dt);
                    if (InPhase > 1.7f) { NextPhase(); _boss.Gesture(PigGesture.ChinUp, 2.4f); }
                    break;
                case 2: // the other answers: its gesture decides which way it ends
                    FaceEachOther(dt);
                    if (InPhase > 1.3f)
                    {
                        NextPhase();
                        _other.Gesture(_givesIn ? PigGesture.HeadDown : PigGesture.ChinUp, _givesIn ? 1.8f : 1.4f);
                    }
                    break;
                case 3:
                    if (_givesIn)
                    {
                        if (InPhase > 0.9f) _other.SocialWalk(_centre + _axis * 1.6f, 1.1f, dt); // back off
                        else FaceEachOther(dt);
                        if (InPhase > 3f) { End(Random.Range(3f, 6f), Random.Range(2f, 4f)); return false; }
                    }
                    else
                    {
                        FaceEachOther(dt);
                        if (InPhase > 1.2f)
                        {
                            NextPhase(); // both stand up to it and trade squeaks
                            _boss.Gesture(PigGesture.Chatter, 1.6f);
                            _other.Gesture(PigGesture.Chatter, 1.6f);
                        }
                    }
                    break;
                case 4:
                    FaceEachOther(dt);
                    if (InPhase > 1.6f) { NextPhase(); _boss.Gesture(PigGesture.RumbleStrut, 3.2f); _other.Gesture(PigGesture.RumbleStrut, 3.2f); }
                    break;
                case 5: // the two of them circling each other, then a winner is picked
                {
                    // Turning 60° a second over the 3.2 s of this phase carries them about 192°
                    // around the centre.
                    _circle += 60f * dt;
                    _boss.SocialWalk(_centre + Quaternion.Euler(0f, _circle, 0f) * (-_axis * 0.24f * _boss.SizeFactor), 0.6f, dt);
                    _other.SocialWalk(_centre + Quaternion.Euler(0f, _circle, 0f) * (_axis * 0.24f * _other.SizeFactor), 0.6f, dt);
                    if (InPhase > 3.2f)
                    {
                        NextPhase();
                        float total = _boss.Def.Dominance + _other.Def.Dominance;
                        // The boss wins with chance Dominance / sum, so Frida at 0.8 against Gerda
                        // at 0.2 wins 80%. The 0.01 floor avoids dividing by zero, and if both are
                        // 0 the other pig always wins.
                        bool bossWins = Random.value < _boss.Def.Dominance / Mathf.Max(total, 0.01f);
                        _winner = bossWins ? _boss : _other;
                        _loser = bossWins ? _other : _boss;
                        Vector3 dir = Flat(_loser.transform.position - _winner.transform.position);
                        dir = dir.sqrMagnitude > 0.001f ? dir.normalized : _axis;
                        // The loser goes 2.4 m on and the winner only 1.3 m along the same line,
                        // so they end apart rather than meeting.
                        _fleeTo = _loser.transform.position + dir * 2.4f;
                        _chaseTo = _winner.transform.position + dir * 1.3f;
                        _loser.Gesture(PigGesture.HeadDown, 1f); // sorry
                    }
                    break;
                }
                case 6: // the loser runs off, the winner after it
                    _loser.SocialWalk(_fleeTo, 3.2f, dt);
                    _winner.SocialWalk(_chaseTo, 2.6f, dt);
                    if (InPhase > 2.2f)
                    {
                        NextPhase();
                        _loser.Gesture(PigGesture.Groom, 2.9f); // settling down after the row
                        _winner.Gesture(PigGesture.ChinUp, 1.5f); // pleased with themselves
                        // boss_won is shown when the more dominant pig kept its place, and
                        // new_boss when the other one won.
                        string key = _winner == _boss ? "social.boss_won" : "social.new_boss";
                        PigSummoner.ShowMessage(Lang.ForPig(_winner.Def, key, ("winner", Lang.PigName(_winner.Def)), ("loser", Lang.PigName(_loser.Def))));
                    }
                    break;
                case 7:
                    if (InPhase > 3.1f) { End(Random.Range(3f, 6f), Random.Range(3f, 6f)); return false; }
                    break;
            }
            return true;
        }

        private void FaceEachOther(float dt)
        {
            _boss.SocialFace(_other.transform.position, dt);
            _other.SocialFace(_boss.transform.position, dt);
        }

        private void End(float bossRest, float otherRest)
        {
            if (_boss != null) _boss.EndSocial(bossRest);
            if (_other != null) _other.EndSocial(otherRest);
        }
    }

    /// <summary>
    /// One pig lying down, and another that comes over, has a look, and either lies down by it or is shooed away.
    /// </summary>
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
            // Only the visitor is taken into the scene, and the lying pig carries on as it was, so
            // its getting up is checked every frame.
            other.BeginSocial();
            Quaternion bossYaw = Quaternion.Euler(0f, boss.YawDegrees, 0f);
            _bossForward = bossYaw * Vector3.forward;
            Vector3 side = bossYaw * Vector3.right * (Random.value < 0.5f ? 1f : -1f);
            // The spot is beside the lying pig, left or right at random, 0.26 times the larger
            // size factor away from its centre.
            _spot = boss.transform.position + side * (0.26f * Mathf.Max(boss.SizeFactor, other.SizeFactor));
            _welcome = boss.IsAsleep || Random.value < 0.35f; // a sleeping pig always lets them in
        }

        public override bool Tick(float dt)
        {
            if (_other == null)
                return false;
            if (_boss == null || !_other.InSocial || _other.State == PigState.InBackpack || _other.OwnerDistance > 9f)
            {
                if (_other != null) _other.EndSocial(2f);
                return false;
            }
            // The lying pig getting up cancels only the approach and the look. From phase 2 on,
            // the shooing plays out.
            if (!_boss.IsLying && Phase < 2)
            {
                _other.EndSocial(2f); // the one lying down got up
                return false;
            }

            switch (Phase)
            {
                case 0: // walk over
                    if (_other.SocialWalk(_spot, 0.9f, dt)) NextPhase();
                    else if (InPhase > 10f) { _other.EndSocial(2f); return false; }
                    break;
                case 1: // a look, and then in
                    _other.SocialFace(_other.transform.position + _bossForward * 2f, dt);
                    if (_welcome)
                    {
                        if (InPhase > 0.8f)
                        {
                            bool asleep = _boss.IsAsleep;
                            _other.SocialLieDown(asleep, Random.Range(40f, 90f));
                            if (asleep) PigSummoner.ShowMessage(Lang.Get("social.cuddle", ("a", Lang.PigName(_other.Def)), ("b", Lang.PigName(_boss.Def))));
                            // This returns without EndSocial and leaves the visitor in the
                            // lie-down it has just begun.
                            return false; // done: they stay there
                        }
                    }
                    else if (InPhase > 0.6f)
                    {
                        NextPhase();
                        _boss.Gesture(PigGesture.ChinUp, 1.4f); // shooing them away, with manners
                    }
                    break;
                case 2:
                    if (InPhase > 0.9f) { NextPhase(); _other.Gesture(PigGesture.HeadDown, 1.2f); }
                    break;
                case 3: // off again
                    // The visitor leaves by walking 1.4 m further out on the same side, away from
                    // the lying pig.
                    _other.SocialWalk(_spot + Flat(_spot - _boss.transform.position).normalized * 1.4f, 1.1f, dt);
                    if (InPhase > 2.5f) { _other.EndSocial(Random.Range(3f, 6f)); return false; }
                    break;
            }
            return true;
        }
    }
}
