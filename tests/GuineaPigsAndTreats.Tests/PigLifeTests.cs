/*
 * Exercises a called pig's everyday behaviour in the shared Host world: following and catching up,
 * lying and sleeping near a resting owner or a lit campfire, waiting by a dead owner, obeying the
 * command wheel, and social scenes between two pigs. Tests move the character directly, step the
 * engine with Until or Walk, and read the results through public state and HUD messages. Where the
 * code has no accessor they use reflection: ActivityUntil reads _activityUntil, and DueSocialCheck
 * zeroes PigSocial's static timers. Several tests reseed UnityEngine.Random so the rolls inside
 * the pig code come out the same each run.
 */
using System;
using System.Reflection;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace GuineaPigsAndTreats.Tests;

[Collection("Host")]
public class PigLifeTests
{
    public PigLifeTests() => Host.Clean();

    private static Character Me => Host.Me;

    /// <summary>
    /// Horizontal distance only. Height is ignored, so a pig below or above its owner can still
    /// count as near.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    /// <summary>
    /// Steps the engine dt at a time until the condition holds or the time runs out, then checks
    /// once more so a condition met on the last frame still counts. If the condition already holds,
    /// no time passes.
    /// </summary>
    private static bool Until(Func<bool> condition, float seconds, float dt = 0.05f)
    {
        for (float t = 0f; t < seconds && !condition(); t += dt) Engine.Frame(dt);
        return condition();
    }

    // Walks the character in a straight line, facing where it goes.
    private static void Walk(Vector3 to, float speed, Action eachFrame = null)
    {
        // The character faces the target once, at the start, so its forward vector points along
        // the walk. Later checks for "behind" and "in front" rely on this.
        Me.transform.rotation = Quaternion.LookRotation(to - Me.transform.position);
        while (Flat(Me.transform.position, to) > 0.01f)
        {
            // Moves speed/60 per frame, which is metres per second at 60 frames a second. The loop
            // ends within 0.01 m of the target horizontally.
            Me.transform.position = Vector3.MoveTowards(Me.transform.position, to, speed / 60f);
            Engine.Frame();
            eachFrame?.Invoke();
        }
    }

    [Fact]
    public void ACalledPigFollowsRunsWhenFarAndCatchesUpFromBehindOutOfSight()
    {
        UnityEngine.Random.InitState(11);
        GuineaPig pig = Host.Call(Host.Gerda);
        Walk(new Vector3(0f, 0f, -10f), 1.5f);
        // After a slow 10 m walk, the pig must get within 3.2 m of the owner.
        Assert.True(Until(() => Flat(pig.transform.position, Me.transform.position) < 3.2f, 10f));

        bool ran = false;
        // At 6 m/s over 20 m the pig must be running on at least one frame. Once set, ran stays
        // true.
        Walk(new Vector3(0f, 0f, -30f), 6f, () => ran |= pig.State == PigState.Run);
        Assert.True(ran);
        Assert.True(Until(() => Flat(pig.transform.position, Me.transform.position) < 3.2f, 15f));

        Vector3 before = pig.transform.position;
        // The owner jumps 40 m ahead. Within three frames the pig must have moved more than 30 m
        // to a spot 1.5–7 m from the owner and more than 1 m behind the way the owner faces.
        Me.transform.position = new Vector3(0f, 0f, -70f);
        Host.Frames(3);
        Vector3 offset = pig.transform.position - Me.transform.position;
        Assert.InRange(Flat(pig.transform.position, Me.transform.position), 1.5f, 7f);
        Assert.True(Vector3.Dot(offset, Me.transform.forward) < -1f, "behind the owner");
        Assert.True(Flat(before, pig.transform.position) > 30f);
    }

    [Fact]
    public void APigLiesDownAndSleepsWhileItsOwnerRestsAndRestsByALitCampfire()
    {
        UnityEngine.Random.InitState(5);
        GuineaPig pig = Host.Call(Host.Frida);
        // Frida gets up to 60 s to lie down beside the idle owner.
        Assert.True(Until(() => pig.IsLying, 60f));
        // Seeded every frame: the sleep roll, SleepAfter later, is its frame's first draw (0.25); the animator draws after it.
        Assert.True(Until(() => { UnityEngine.Random.InitState(1); return pig.IsAsleep; }, 12f));

        // The fire is about 2.7 m from the owner, and the pig must settle within 1.5 m of it.
        Campfire fire = Campfire.Create(Me.transform.position + new Vector3(2.5f, 0f, 1f));
        try
        {
            Assert.True(Until(() => Flat(pig.transform.position, fire.transform.position) < 1.5f && pig.IsLying, 30f));
            // Resting by a lit fire puts the activity end more than 1000 s ahead.
            Assert.True(ActivityUntil(pig) > Time.time + 1000f);
            fire.Extinguish();
            Host.Frames(2); // the owner stays near: the fire's rest ends, the nap (at most 240 s) goes on
            Assert.True(ActivityUntil(pig) < Time.time + 240f);
            Me.transform.position = new Vector3(-6f, 0f, 0f); // the fire stays within 9 m
            // With the fire out and the owner moved, the pig must move more than 3 m from the fire
            // within 20 s.
            Assert.True(Until(() => Flat(pig.transform.position, fire.transform.position) > 3f, 20f));
        }
        finally
        {
            // The fire is destroyed in finally so that a failed assertion does not leave it in the
            // shared world.
            UnityEngine.Object.Destroy(fire.gameObject);
        }
    }

    /// <summary>
    /// Reads the private field by reflection and casts it to float. If the field is renamed,
    /// GetField returns null and the call throws.
    /// </summary>
    private static float ActivityUntil(GuineaPig pig) =>
        (float)typeof(GuineaPig).GetField("_activityUntil", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pig);

    [Fact]
    public void APigWaitingByItsDeadOwnerTakesUpItsDayOnceTheOwnerLives()
    {
        GuineaPig pig = Host.Call(Host.Gerda);
        Walk(new Vector3(0f, 0f, -8f), 3f); // the pig follows
        Me.Die();
        try
        {
            // While the owner is dead, the pig's activity end is held at positive infinity.
            Assert.True(Until(() => float.IsPositiveInfinity(ActivityUntil(pig)), 2f));
            Me.transform.position = pig.transform.position + new Vector3(3f, 0f, 0f); // revived near the pig
            // Clearing the dead flag counts as revival. Within two frames the activity end drops
            // back under a minute.
            Me.data.dead = false;
            Host.Frames(2);
            Assert.True(ActivityUntil(pig) < Time.time + 60f);
        }
        finally { Me.data.dead = false; }
    }

    // Opens the wheel on the command key, points at a wedge (0 at the top, clockwise) and releases the key.
    private static void Order(int wedge)
    {
        // Holding H opens the wheel. Whether it opened is captured one frame later, before the key
        // is released.
        Keyboard.current.Hold(Key.H, true);
        Host.Frames(1);
        bool opened = CommandWheel.IsActive;
        // The wheel has seven wedges of about 51.4° each, so wedge 3 lies at about 154.3°.
        float angle = wedge * 360f / 7f * Mathf.Deg2Rad;
        // Sine for x and cosine for y put wedge 0 straight up and turn clockwise. Wedge 3 gives
        // (0.43, −0.90), which points down and to the right, 250 px from the cursor.
        Mouse.current.SetPosition(Mouse.current.position.ReadValue() + new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * 250f);
        Host.Frames(1);
        Keyboard.current.Hold(Key.H, false);
        Host.Frames(1);
        // The assertions come after the release so that the key is never left held. The wheel must
        // have opened, and it must close on release.
        Assert.True(opened);
        Assert.False(CommandWheel.IsActive);
    }

    [Fact]
    public void TheCommandWheelOpensOnTheCommandKeyAndItsOrdersReachThePig()
    {
        GuineaPig pig = Host.Call(Host.Gerda);
        Order(1); // Lie
        Assert.Equal(PigState.Lying, pig.State);

        Vector3 away = Me.transform.position - pig.transform.position;
        // The owner turns to face away from the pig, so Come has to bring the pig round to the
        // front.
        Me.transform.rotation = Quaternion.LookRotation(new Vector3(away.x, 0f, away.z));
        Order(0); // Come: to the spot in front of the owner
        // "In front" means more than 0.8 m along the owner's forward vector and within 1.5 m
        // horizontally.
        Assert.True(Until(() => Vector3.Dot(pig.transform.position - Me.transform.position, Me.transform.forward) > 0.8f
                               && Flat(pig.transform.position, Me.transform.position) < 1.5f, 10f));

        Order(3); // Into the basket
        Assert.True(Until(() => pig.State == PigState.InBackpack, 5f));
        // The basket order shows a held message, and the pig stays in the basket for at least 5 s.
        Assert.True(Host.Said(Lang.ForPig(Host.Gerda, "msg.basket_held")));
        Host.Seconds(5f);
        Assert.Equal(PigState.InBackpack, pig.State);
        Order(3); // Out of the basket
        Assert.True(Until(() => pig.State != PigState.InBackpack, 1f));
    }

    // Lets PigSocial.Tick look for a scene on the next frame with its timers due, and seeds the rolls it draws:
    // 0.008 first (under both chances), then the next check's time and the pigs' look directions, then 0.87 (the
    // other pig does not give in).
    private static void DueSocialCheck()
    {
        // Zeroing all three static timers makes every social check due on the next frame.
        foreach (string timer in new[] { "s_nextCheck", "s_nextSnuggle", "s_nextArgument" })
            typeof(PigSocial).GetField(timer, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
        // The reseed must come right before the single frame that makes the draws, or the rolls
        // described above shift.
        UnityEngine.Random.InitState(347);
        Host.Frames(1);
    }

    [Fact]
    public void ASnuggleAndAQuarrelBetweenTwoFreePigsRunToTheirEnd()
    {
        UnityEngine.Random.InitState(7);
        GuineaPig frida = Host.Call(Host.Frida), gerda = Host.Call(Host.Gerda);
        Assert.True(Until(() => frida.IsFreeForSocial && gerda.IsFreeForSocial, 10f));
        // A sleeping Frida gives the check a snuggle target.
        frida.Command(PigCommand.Sleep);
        DueSocialCheck();
        // Gerda enters the scene on the checked frame. The scene must end within 15 s with her
        // lying down.
        Assert.True(gerda.InSocial);
        Assert.True(Until(() => !gerda.InSocial, 15f));
        Assert.True(gerda.IsLying);
        Assert.True(Host.Said("Gerda snuggled up to a sleeping Frida."));

        // Come wakes both pigs. They must be free and standing before the next check can start a
        // quarrel.
        frida.Command(PigCommand.Come);
        gerda.Command(PigCommand.Come);
        Assert.True(Until(() => frida.IsFreeForSocial && gerda.IsFreeForSocial && !frida.IsLying && !gerda.IsLying, 15f));
        DueSocialCheck();
        Assert.True(frida.InSocial && gerda.InSocial);
        Assert.True(Until(() => !frida.InSocial && !gerda.InSocial, 30f));
        Assert.True(Host.Said("Gerda stood up to Frida and is the new boss!")); // the seeded roll goes against Frida's 80 %
    }

    [Fact]
    public void WhenOnePigOfAQuarrelIsSentHomeTheOtherLeavesTheScene()
    {
        GuineaPig frida = Host.Call(Host.Frida), gerda = Host.Call(Host.Gerda);
        Assert.True(Until(() => frida.IsFreeForSocial && gerda.IsFreeForSocial && !frida.IsLying && !gerda.IsLying, 10f));
        DueSocialCheck();
        Assert.True(frida.InSocial);
        Host.Frames(10);
        // Sending Gerda home mid-quarrel must release Frida within three frames. She is free again
        // within 5 s.
        PigSummoner.Instance.SetWanted(Host.Gerda, false);
        Host.Frames(3);
        Assert.False(frida.InSocial);
        Assert.True(Until(() => frida.IsFreeForSocial, 5f));
    }
}
