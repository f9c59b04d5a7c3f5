/*
 * Tests the treat items: eating effects, growth on berry bushes, cooking, the pea jar's gas and
 * lid, the cucumber flower, and the loot swap that depends on which players have the mod. Items
 * and bushes a test creates go into _made. xUnit calls Dispose after each test, which releases the
 * mouse, drops the held item, removes added players, destroys everything made or grown, and resets
 * the Iceberg loot setting. Grown items are told apart by position alone: anything past z = 15
 * counts as grown.
 */
using System.Collections.Generic;
using System.Linq;
using GuineaPigsAndTreats.Treats;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Zorro.Core;
using static CharacterAfflictions;

namespace GuineaPigsAndTreats.Tests;

[Collection("Host")]
public class TreatTests : System.IDisposable
{
    /// <summary>
    /// Components whose GameObjects Dispose destroys. Entries already destroyed compare equal to
    /// null under Unity and are skipped.
    /// </summary>
    private readonly List<Component> _made = new();

    public TreatTests() => Host.Clean();

    public void Dispose()
    {
        Mouse.current.Hold(0, false);
        Host.Me.Drop();
        foreach (var other in PhotonNetwork.PlayerListOthers) PhotonNetwork.RemovePlayer(other);
        foreach (Component c in _made.Concat(Grown()).Where(c => c != null)) Object.Destroy(c.gameObject);
        // Puts the Iceberg spawn pool back to None and clears AllSpawnWeightData, undoing what the
        // loot gate test changes.
        Prefab("Iceberg").GetComponent<LootData>().spawnLocations = SpawnPool.None;
        LootData.AllSpawnWeightData = null;
        Host.Frames(1);
    }

    private static Item Prefab(string name) => SingletonAsset<ItemDatabase>.Instance.Find(name);

    private Item Spawn(string name)
    {
        // Items are spawned 1 m from the origin, well short of the z > 15 line that Grown uses.
        Item item = ItemDatabase.Spawn(name, new Vector3(0f, 0f, 1f));
        _made.Add(item);
        return item;
    }

    /// <summary>
    /// The bushes in the growth test stand at z = 20, so the 15 m cut separates their produce from
    /// items spawned by hand.
    /// </summary>
    private static List<Item> Grown() => Item.ALL_ITEMS.Where(i => i.transform.position.z > 15f).ToList();

    private static float Hunger(Item item) => item.GetComponent<Action_RestoreHunger>().restorationAmount;

    private static Action_ModifyStatus Status(Item item, STATUSTYPE type) => item.GetComponents<Action_ModifyStatus>().Single(a => a.statusType == type);

    [Fact]
    public void EatingTreatsLandsTheirStatsOnTheCharacter()
    {
        CharacterAfflictions me = Host.Me.refs.afflictions;
        // Starts from hunger 0.5 and heat 0.5. After one cucumber and one zucchini, hunger must be
        // 0.34, heat 0.2 and extra stamina 0.15, with poison present.
        me.ClearAllStatus();
        me.AddStatus(STATUSTYPE.Hunger, 0.5f);
        me.AddStatus(STATUSTYPE.Hot, 0.5f);
        try
        {
            foreach (string name in new[] { "Cucumber", "Zucchini" })
            {
                Item treat = Spawn(name);
                Host.Me.Hold(treat);
                // Starting and finishing the primary use directly eats the treat without any hold
                // time.
                treat.StartUsePrimary();
                treat.FinishCastPrimary();
            }
            Assert.Equal(0.34f, me.GetCurrentStatus(STATUSTYPE.Hunger), 3);
            Assert.Equal(0.2f, me.GetCurrentStatus(STATUSTYPE.Hot), 3);
            Assert.Equal(0.15f, Host.Me.data.extraStamina, 3);
            Assert.True(me.HasAffliction(Peak.Afflictions.Affliction.AfflictionType.Poison));
        }
        finally
        {
            // Clears the statuses and extra stamina so later tests start from zero.
            me.ClearAllStatus();
            Host.Me.data.extraStamina = 0f;
        }
    }

    [Fact]
    public void BerryBushesGrowTreatsAndTheCampfireBushAlways()
    {
        Random.InitState(7);
        // Four berry bushes stand 3 m apart at z = 20. Within two frames, at least one grown item
        // must be a treat.
        for (int i = 0; i < 4; i++)
            _made.Add(BerryBush.Create(new Vector3(20f + 3f * i, 0f, 20f), Prefab("Apple Berry Red"), SpawnPool.LowerTrunk));
        Host.Frames(2);
        Assert.Contains(Grown(), TreatItems.IsTreat);
        // The first round's produce is destroyed so that the second count sees only the new bush.
        Grown().ForEach(i => Object.Destroy(i.gameObject));

        MapHandler map = MapHandler.Create();
        var segment = map.AddSegment(new Vector3(-20f, 0f, 20f));
        var bush = BerryBush.Create(new Vector3(-17f, 0f, 20f), Prefab("Apple Berry Red"), SpawnPool.LowerTrunk, parent: segment.segmentParent.transform);
        // Even with its base chance at zero, a bush under a map segment must grow at least two
        // treats.
        bush.baseSpawnChance = 0f;
        _made.AddRange([map, segment.segmentParent.transform]);
        Host.Frames(2);
        Assert.True(Grown().Count(TreatItems.IsTreat) >= 2);
    }

    [Fact]
    public void CookingATreatChangesItsStats()
    {
        Item zucchini = Spawn("Zucchini");
        // One cooking round sets hunger to 0.5 and turns poison off. Three more rounds drop hunger
        // to 0.08 and turn on a 0.1 poison status.
        zucchini.cooking.FinishCooking();
        Assert.Equal(0.5f, Hunger(zucchini));
        Assert.False(zucchini.GetComponent<Action_InflictPoison>().enabled);
        for (int i = 0; i < 3; i++) zucchini.cooking.FinishCooking();
        Assert.Equal(0.08f, Hunger(zucchini));
        Assert.Equal(0.1f, Status(zucchini, STATUSTYPE.Poison).changeAmount, 4);
        Assert.True(Status(zucchini, STATUSTYPE.Poison).enabled);
    }

    [Fact]
    public void EatingThePeaJarStartsPeaGasUntilACure()
    {
        Random.InitState(3);
        Item jar = Spawn("PeaJar");
        Host.Me.Hold(jar);
        // The gas is run twice, with two different cures: lowering poison by 0.1, and clearing
        // every status. Each cure must end the gas.
        foreach (System.Action<CharacterAfflictions> cure in new System.Action<CharacterAfflictions>[]
                 { a => a.SubtractStatus(STATUSTYPE.Poison, 0.1f), a => a.ClearAllStatus() })
        {
            jar.StartUsePrimary();
            jar.FinishCastPrimary();
            Assert.True(PeaGas.Active);
            float top = 0f, puffs = 0f;
            // 80 frames of 0.05 s (4 s) record the highest the character rises and the largest
            // particle count in the cloud.
            for (int i = 0; i < 80; i++)
            {
                Host.Frames(1, 0.05f);
                top = Mathf.Max(top, Host.Me.transform.position.y);
                puffs = Mathf.Max(puffs, GameObject.Find("GuineaPigs PeaGas cloud")?.GetComponent<ParticleSystem>().particleCount ?? 0);
            }
            Assert.True(top > 0.1f);
            Assert.True(puffs > 0);
            cure(Host.Me.refs.afflictions);
            Assert.False(PeaGas.Active);
        }
        // Three uses remain. The loop spends them all and clears the statuses after each one, so
        // the gas starts again every time.
        Assert.Equal(3, PeaJarParts.UsesLeft(jar));
        for (int left = 3; left > 0; left--) // down to the last bite, which eats the jar up
        {
            jar.StartUsePrimary();
            jar.FinishCastPrimary();
            Assert.True(PeaGas.Active);
            Host.Me.refs.afflictions.ClearAllStatus();
        }
        // One frame is stepped so the jar eaten up on the last bite is destroyed and compares
        // equal to null.
        Host.Frames(1);
        Assert.True(jar == null);
    }

    [Fact]
    public void TheJarLidOpensWhileTheJarIsUsed()
    {
        Item jar = Spawn("PeaJar");
        Host.Me.Hold(jar);
        Transform lid = jar.transform.Find("Visual/Lid");
        // Holding the button for a second keeps the primary use running. The lid must tilt more
        // than 45°, and it must be fully shut a second after release.
        Mouse.current.Hold(0, true);
        Host.Seconds(1f);
        Assert.True(jar.isUsingPrimary);
        Assert.True(Quaternion.Angle(lid.localRotation, Quaternion.identity) > 45f);
        Mouse.current.Hold(0, false);
        Host.Seconds(1f);
        Assert.Equal(0f, Quaternion.Angle(lid.localRotation, Quaternion.identity), 2);
    }

    [Fact]
    public void TheCucumberFlowerShowsOnlyOnItsBush()
    {
        Item cucumber = Spawn("Cucumber");
        GameObject flower = cucumber.transform.Find("Flower").gameObject;
        Host.Frames(20);
        Assert.False(flower.activeSelf);
        // Setting the item kinematic through the buffered RPC makes the flower show. Holding the
        // cucumber hides the flower again.
        cucumber.photonView.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, cucumber.transform.position, cucumber.transform.rotation);
        Host.Frames(20);
        Assert.True(flower.activeSelf);
        Host.Me.Hold(cucumber);
        Host.Frames(20);
        Assert.False(flower.activeSelf);
    }

    [Fact]
    public void TheLootGateSwapsTreatsForTheirSourceWhileSomeoneLacksTheMod()
    {
        // Iceberg is added to the rare luggage pool, and the weight data is cleared after the
        // change.
        Prefab("Iceberg").GetComponent<LootData>().spawnLocations = SpawnPool.LuggageRare;
        LootData.AllSpawnWeightData = null;
        // While every other player's properties carry the mod's version, treats drop as
        // themselves.
        var ann = PhotonNetwork.AddPlayer("Ann", new() { { "GuineaPigsAndTreats", Plugin.Version } });
        Assert.Equal("PeaJar", LootData.GetRandomItem(SpawnPool.Shore).name);
        Assert.Equal("Iceberg", LootData.GetRandomItem(SpawnPool.LuggageRare).name);
        PhotonNetwork.RemovePlayer(ann);
        // Once a player without that property joins, the same pools yield the source items instead
        // of the treats.
        PhotonNetwork.AddPlayer("Bob");
        Assert.Equal("ScoutCookies", LootData.GetRandomItem(SpawnPool.Shore).name);
        Assert.Equal("Apple Berry Red", LootData.GetRandomItem(SpawnPool.LuggageRare).name);
    }
}
