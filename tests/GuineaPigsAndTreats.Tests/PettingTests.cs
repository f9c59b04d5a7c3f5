/*
 * Runs the petting interaction end to end in the shared Host world. Each test calls a pig and
 * opens the petting window, then feeds it simulated mouse strokes frame by frame and checks the
 * purr level, the HUD messages and how the session ends. Stroke turns an angle measured from the
 * pig's back into mouse motion on screen. PetShyGerda sets Gerda's trust to 0 for the body and
 * puts the old value back afterwards. Listen records PigsApi happenings until the stop action it
 * returns is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace GuineaPigsAndTreats.Tests;

/// <summary>
/// Joining the "Host" xUnit collection keeps these tests from running in parallel with the other
/// classes in it, since they all drive the same Host world.
/// </summary>
[Collection("Host")]
public class PettingTests
{
    public PettingTests()
    {
        Host.Clean();
        // The fixed seed makes the random draws inside the petting code repeat from run to run,
        // which keeps the timings asserted below stable.
        UnityEngine.Random.InitState(8);
    }

    [Fact]
    public void InteractingOpensThePettingWindowAndLongSmoothStrokingAlongTheFurBringsPurrThenBliss()
    {
        var pig = Host.Call(Host.Frida);
        Interaction.instance.InteractWith(pig.gameObject);
        Assert.True(PettingWindow.IsActive);
        Assert.True(pig.IsBeingPetted);
        Assert.Equal(0f, pig.Visual.Purr);

        // One second of slow strokes along the fur must raise the purr only partway. The value is
        // captured now and checked after the longer run.
        Stroke(pig, 0f, 0.35f, 1f);
        float early = pig.Visual.Purr;
        string bliss = Lang.ForPig(Host.Frida, "petting.blissful");
        // Up to ten more seconds at 20 steps a second, stopping on the frame the blissful line
        // appears so the loop does not run past it.
        Stroke(pig, 0f, 0.35f, 10f, 1f / 20f, () => Host.Said(bliss));
        Assert.True(early > 0f && early < 0.9f, $"purr after a second: {early}");
        Assert.True(Host.Said(bliss));
        Assert.True(PettingWindow.IsActive);
        Assert.True(pig.Visual.Purr > 0.9f);
    }

    [Fact]
    public void StrokingABiterHardAgainstTheFurWarnsThenNipsAndEndsThePetting()
    {
        PetShyGerda((pig, heard) =>
        {
            string warning = Lang.ForPig(Host.Gerda, "petting.warning");
            // Straight against the fur (180°) at one screen height per second. The loop stops on
            // the frame the warning shows, so the grace period below is counted from it.
            Stroke(pig, 180f, 1f, 3f, 1f / 60f, () => Host.Said(warning));
            // The warning gives 1.8 s to stop before the nip.
            Stroke(pig, 180f, 1f, 1.7f);
            // The window is still open 1.7 s into the grace period, even though the rough stroking
            // has gone on.
            Assert.True(PettingWindow.IsActive);
            // The rough stroking carries on until the window closes, which here must be the nip.
            Stroke(pig, 180f, 1f, 3f, 1f / 60f, () => !PettingWindow.IsActive);
            // There are exactly two petting lines, in this order: the warning, then the nip.
            Assert.Equal(new[] { warning, Lang.ForPig(Host.Gerda, "petting.nipped") }, Pet(Host.Messages));
            Assert.False(pig.IsBeingPetted);
            // The nip is the last happening raised, and the patience outcome never fired.
            Assert.Equal(PigHappening.Nipped, heard[^1]);
            Assert.DoesNotContain(PigHappening.HadEnough, heard);
        });
    }

    [Fact]
    public void PettingPastItsPatienceEndsWithHadEnough()
    {
        PetShyGerda((pig, heard) =>
        {
            // Sideways rubbing is neither good nor bad; only the patience (30 s) runs out.
            Stroke(pig, 90f, 0.2f, 30f, 0.25f);
            // After 120 steps of 0.25 s (30 s) the window is still open. The close is expected
            // during the second run.
            Assert.True(PettingWindow.IsActive);
            Stroke(pig, 90f, 0.2f, 30f, 0.25f, () => !PettingWindow.IsActive);
            // When patience runs out the warning still comes first, followed by the had-enough
            // line.
            Assert.Equal(new[] { Lang.ForPig(Host.Gerda, "petting.warning"), Lang.ForPig(Host.Gerda, "petting.had_enough") },
                Pet(Host.Messages));
            Assert.False(pig.IsBeingPetted);
            Assert.Equal(PigHappening.HadEnough, heard[^1]);
            Assert.DoesNotContain(PigHappening.Nipped, heard);
        });
    }

    [Fact]
    public void InteractEscapeOrWalkingAwayEndsTheSessionAtOnceAndItCannotRestartStraightAway()
    {
        var pig = Host.Call(Host.Frida);
        // Hovering and pressing E goes through the real input path rather than calling
        // InteractWith. Ten frames give the window time to come up.
        Interaction.instance.Hover(pig.gameObject);
        Host.Press(Key.E);
        Host.Frames(10);
        Assert.True(PettingWindow.IsActive);
        Stroke(pig, 0f, 0.35f, 2f);

        // Escape closes the window within the call itself, before any frame is stepped.
        Host.Press(Key.Escape);
        Assert.False(PettingWindow.IsActive);
        Assert.False(pig.IsBeingPetted);
        // One frame after the session ends, the purr has dropped back to zero.
        Host.Frames(1);
        Assert.Equal(0f, pig.Visual.Purr);
        // A retry straight after closing is refused, so the window stays shut.
        Interaction.instance.InteractWith(pig.gameObject);
        Assert.False(PettingWindow.IsActive);

        // Half a second later a new session may be opened. Pressing E two frames into it ends it
        // again.
        Host.Seconds(0.5f);
        Interaction.instance.InteractWith(pig.gameObject);
        Host.Frames(2);
        Host.Press(Key.E);
        Assert.False(PettingWindow.IsActive);
        Assert.False(pig.IsBeingPetted);

        Host.Seconds(0.5f);
        Interaction.instance.InteractWith(pig.gameObject);
        // Stepping the character 3 m back from where it faces ends the session on the next frame.
        Host.Me.transform.position -= Host.Me.transform.forward * 3f;
        Host.Frames(1);
        Assert.False(PettingWindow.IsActive);
        Assert.False(pig.IsBeingPetted);
    }

    [Fact]
    public void PettingKeepsThePigOffTheBackpackAndOrdersWaitButARidingPigCannotBePettedAndAPigSentHomeEndsIt()
    {
        var gerda = Host.Call(Host.Gerda);
        Interaction.instance.InteractWith(gerda.gameObject);
        // Sending the petted pig home closes the window within two frames.
        PigSummoner.Instance.SetWanted(Host.Gerda, false);
        Host.Frames(2);
        Assert.False(PettingWindow.IsActive);

        // Half a second passes before the next session is opened.
        Host.Seconds(0.5f);
        var pig = Host.Call(Host.Frida);
        Interaction.instance.InteractWith(pig.gameObject);
        // Climbing would normally seat a pig in the backpack. While she is being petted, Frida
        // stays out of it for 30 frames and refuses the Come order.
        Host.Me.data.isClimbing = true;
        Host.Frames(30);
        Assert.True(PettingWindow.IsActive);
        Assert.False(pig.IsRiding);
        Assert.False(pig.Command(PigCommand.Come));

        // Once petting ends, the climb takes effect and she rides within two seconds.
        Host.Press(Key.Escape);
        Assert.True(Host.Until(() => pig.IsRiding, 2f));
        Host.Seconds(0.5f);
        // A riding pig cannot be petted: interacting with it opens nothing.
        Interaction.instance.InteractWith(pig.gameObject);
        Assert.False(PettingWindow.IsActive);
    }

    [Fact]
    public void ASlowReturnAgainstTheFurIsForgivenButStrokingTooFastIrritatesABiter()
    {
        PetShyGerda((pig, _) =>
        {
            // Four rounds of one second along the fur at 0.35, then one second back against it at
            // 0.4. The slow returns raise no petting message, and the purr still builds.
            for (int i = 0; i < 4; i++)
            {
                Stroke(pig, 0f, 0.35f, 1f);
                Stroke(pig, 180f, 0.4f, 1f);
            }
            Assert.Empty(Pet(Host.Messages));
            Assert.True(pig.Visual.Purr > 0f);

            string warning = Lang.ForPig(Host.Gerda, "petting.warning");
            // Along the fur but at 2 screen heights per second, so speed alone must bring the
            // warning.
            Stroke(pig, 0f, 2f, 3f, 1f / 60f, () => Host.Said(warning));
            Assert.True(Host.Said(warning));
            Assert.True(PettingWindow.IsActive);
        });
    }

    // Holds the left button and moves the mouse at `speed` screen heights per second, `angle` degrees off head-to-tail.
    private static void Stroke(GuineaPig pig, float angle, float speed, float seconds, float dt = 1f / 60f, Func<bool>? stop = null)
    {
        var cam = MainCamera.instance.cam;
        var mouse = Mouse.current;
        // The button stays down for the whole stroke. The finally block releases it even if stop
        // or a frame throws, so no later test starts with it pressed.
        mouse.Hold(0, true);
        try
        {
            // t grows by dt each step, so a run lasts about seconds/dt frames; for example 1 s at
            // 1/60 is 60 frames. stop is checked before each frame.
            for (float t = 0f; t < seconds && (stop == null || !stop()); t += dt)
            {
                // Recomputed every step from the pig's back points on screen, so the direction
                // follows the pig and the camera. The vector points from front to rear.
                Vector2 along = ((Vector2)cam.WorldToScreenPoint(pig.Visual.BackRear) - (Vector2)cam.WorldToScreenPoint(pig.Visual.BackFront)).normalized;
                // The angle rotates that vector in the screen plane, so 90 moves sideways and 180
                // moves against the fur.
                Vector2 move = Quaternion.Euler(0f, 0f, angle) * along;
                // The step scales with the screen height. For example, speed 0.35 on a 1080 px
                // screen at 1/60 s moves about 6.3 px per frame.
                mouse.SetPosition(mouse.position.ReadValue() + move * (speed * Screen.height * dt));
                Engine.Frame(dt);
            }
        }
        finally
        {
            mouse.Hold(0, false);
        }
    }

    // Gerda at trust 0 (a biter), called and being petted, with PigsApi's happenings heard; trust is restored after.
    private static void PetShyGerda(Action<GuineaPig, List<PigHappening>> body)
    {
        // Listening starts before the pig is called, so every happening of the session is
        // captured.
        var heard = Listen(out var stop);
        // The previous trust is read before it is overwritten, so the finally block can restore
        // it.
        float trust = PigSummoner.TrustOf(Host.Gerda);
        try
        {
            PigSummoner.RememberTrust(Host.Gerda, 0f);
            var pig = Host.Call(Host.Gerda);
            Interaction.instance.InteractWith(pig.gameObject);
            body(pig, heard);
        }
        finally
        {
            // Detaching the handler keeps it from firing into this list after the test ends.
            stop();
            PigSummoner.RememberTrust(Host.Gerda, trust);
        }
    }

    /// <summary>
    /// Returns a list that fills as PigsApi.Happened fires, keeping only the kind of happening and
    /// ignoring the other five arguments. The caller must invoke stop to detach.
    /// </summary>
    private static List<PigHappening> Listen(out Action stop)
    {
        var heard = new List<PigHappening>();
        Action<PigHappening, PigInfo, Character, PigInfo?, string?, string?> handler = (h, _, _, _, _, _) => heard.Add(h);
        PigsApi.Happened += handler;
        stop = () => PigsApi.Happened -= handler;
        return heard;
    }

    // The HUD messages without colour tags and without the pigs' arrivals.
    private static string[] Pet(List<string> messages) =>
        messages.Select(m => Regex.Replace(m, "<.*?>", "")).Where(m => !m.EndsWith(Lang.Get("msg.arrived").Replace("{pig}", ""))).ToArray();
}
