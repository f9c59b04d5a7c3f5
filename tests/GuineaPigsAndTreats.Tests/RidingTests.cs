/*
 * Checks backpack riding. Climbing or a long fall seats called pigs in the backpack, with one HUD
 * tile each. The rear view shows the carrier basket while its key is held. The seat's position
 * depends on whether a pack is worn. Tile finds HUD tiles by a fixed child path under the summoner
 * object. Config values and worn packs changed by a test are put back in finally blocks.
 */
using GuineaPigsAndTreats.Models;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.Riding;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace GuineaPigsAndTreats.Tests;

[Collection("Host")]
public class RidingTests
{
    public RidingTests() => Host.Clean();

    /// <summary>
    /// The path ends in "Riding_" plus the pig's key. Transform.Find returns null for a missing
    /// tile, and .gameObject then throws.
    /// </summary>
    private static GameObject Tile(string key) =>
        PigSummoner.Instance.transform.Find("GuineaPigRidingHud/Row/Riding_" + key).gameObject;

    [Fact]
    public void ClimbingOrALongFallPutsThePigsInTheBackpackWithAHudTileEachAndSettlingLetsThemHopOut()
    {
        GuineaPig frida = Host.Call(Host.Frida), gerda = Host.Call(Host.Gerda);
        // Climbing seats both pigs within two frames, and each gets an active tile.
        Host.Me.data.isClimbing = true;
        Host.Frames(2);
        Assert.Equal(PigState.InBackpack, frida.State);
        Assert.Equal(PigState.InBackpack, gerda.State);
        Assert.True(Tile("frida").activeSelf && Tile("gerda").activeSelf);

        Host.Me.data.isClimbing = false;
        // Once climbing stops, both pigs hop out within 6 s and Gerda's tile is hidden.
        Assert.True(Host.Until(() => gerda.State != PigState.InBackpack && frida.State != PigState.InBackpack, 6f));
        Assert.False(Tile("gerda").activeSelf);

        Host.Me.transform.position = new Vector3(0f, 3f, 0f); // a short drop is no long fall
        Host.Seconds(1f);
        Assert.NotEqual(PigState.InBackpack, gerda.State);
        // A drop from 20 m counts as a long fall and seats Gerda again within 1.5 s.
        Host.Me.transform.position = new Vector3(0f, 20f, 0f);
        Assert.True(Host.Until(() => gerda.State == PigState.InBackpack, 1.5f));
    }

    [Fact]
    public void TheRearViewShowsTheCarrierBasketWhileItsKeyIsHeldAndAnEmptyKeyKeepsItOff()
    {
        Host.Call(Host.Gerda);
        Host.Me.data.isClimbing = true;
        // The configured key is saved so that the finally block can restore it.
        string key = Plugin.RearViewKey.Value;
        var fresh = new GameObject("FreshRearView");
        try
        {
            // With J held for three frames, the rear view turns on, and the basket named after the
            // character contains a pig rig.
            Keyboard.current.Hold(Key.J, true);
            Host.Frames(3);
            Assert.True(RearView.Active);
            GameObject basket = GameObject.Find("CarrierBasket_" + Host.Me.characterName);
            Assert.NotNull(basket.GetComponentInChildren<PigRig>());
            // Releasing J turns the view off and hides the basket.
            Keyboard.current.Hold(Key.J, false);
            Host.Frames(2);
            Assert.False(RearView.Active);
            Assert.False(basket.activeSelf);

            // A RearView added while the key config is empty must stay off, even with J held.
            Plugin.RearViewKey.Value = "";
            fresh.AddComponent<RearView>();
            Keyboard.current.Hold(Key.J, true);
            Host.Frames(2);
            Assert.False(RearView.Active);
        }
        finally
        {
            Keyboard.current.Hold(Key.J, false);
            Plugin.RearViewKey.Value = key;
            Object.Destroy(fresh);
            Host.Frames(1);
        }
    }

    [Fact]
    public void TheSeatSitsJustBehindTheAnchorWithoutAPackAndBehindTheWornPack()
    {
        Character me = Host.Me;
        // The position of the backpack visuals is the reference point for the seat.
        Vector3 anchor = me.refs.backpackHandler.backpackVisuals.transform.position;
        Assert.True(BackpackSeat.TryGet(me, 2f, out BackpackSeat bare));
        Assert.False(bare.OnPack);
        // Without a pack, the basket bottom sits 0–0.2 m lower on z than the anchor.
        Assert.InRange(anchor.z - bare.BasketBottom.z, 0f, 0.2f);
        try
        {
            me.WearBackpack(BackpackSlot.BackpackType.Rucksack);
            Assert.True(BackpackSeat.TryGet(me, 1f, out BackpackSeat packed));
            Assert.True(packed.OnPack);
            // With a rucksack worn, the basket bottom moves more than 0.1 m further back.
            Assert.True(packed.BasketBottom.z < bare.BasketBottom.z - 0.1f, "behind the pack");
        }
        finally
        {
            me.WearBackpack(BackpackSlot.BackpackType.None);
        }
    }
}
