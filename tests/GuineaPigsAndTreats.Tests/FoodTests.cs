/*
 * Checks how summoned guinea pigs take food and react to it: eating, refusing, trust gain,
 * begging, the pea jar snack, the public happening event, the missing-mod rule in rooms, and the
 * order in which food rules decide. Each test starts from Host.Clean. Items come from Hold, which
 * records them in _made so Dispose can drop, unregister and destroy them before the next test.
 * Feed goes through the item acceptor hook with the local character as giver. Field reads private
 * pig state by reflection, and Said builds the expected chat line in the active language.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GuineaPigsAndTreats.Food;
using GuineaPigsAndTreats.Pigs;
using PEAKLib.Items.ItemAcceptor;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Zorro.Core;
using static CharacterAfflictions;
using static GuineaPigsAndTreats.Pigs.GuineaPig;

namespace GuineaPigsAndTreats.Tests;

[Collection("Host")]
public class FoodTests : System.IDisposable
{
    /// <summary>
    /// Everything a test creates: spawned items, prefabs added to the item database, and the bare
    /// GameObjects built by the rule test.
    /// </summary>
    private readonly List<Object> _made = new();

    public FoodTests() => Host.Clean();

    public void Dispose()
    {
        Host.Me.Drop();
        foreach (var other in PhotonNetwork.PlayerListOthers) PhotonNetwork.RemovePlayer(other);
        foreach (Object o in _made.Where(o => o != null))
        {
            // An item whose ID maps in itemLookup to that very object is a prefab the test
            // registered, so it is taken out of Objects and itemLookup; otherwise later lookups
            // would return a destroyed object.
            if (o is Item { itemID: var id } prefab && Db.itemLookup.GetValueOrDefault(id) == prefab) { Db.Objects.Remove(prefab); Db.itemLookup.Remove(id); }
            Object.Destroy(o is Component c ? c.gameObject : o);
        }
        // Destroy only completes at the end of a frame, so one frame runs before the next test
        // starts.
        Host.Frames(1);
    }

    private static ItemDatabase Db => SingletonAsset<ItemDatabase>.Instance;

    private Item Hold(string name)
    {
        // Clean leaves the character at the origin facing +z, so (0, 0, 1) is one unit in front of
        // it.
        Item item = ItemDatabase.Spawn(name, new Vector3(0f, 0f, 1f));
        _made.Add(item);
        Host.Me.Hold(item);
        return item;
    }

    private static bool Feed(GuineaPig pig, Item item) => ItemAcceptorHooks.TryAccept(item, pig.gameObject, Host.Me);

    /// <summary>
    /// A field that is not there makes GetField return null, so the call throws instead of failing
    /// an assertion.
    /// </summary>
    private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// Always phrased for Host.Gerda, with the "item" placeholder filled by the given name.
    /// </summary>
    private static string Said(string key, string item) => Lang.ForPig(Host.Gerda, key, ("item", item));

    [Fact]
    public void ACalledPigEatsFruitRefusesWhatHarmsItAndLovesATreat()
    {
        GuineaPig pig = Host.Call(Host.Gerda);
        // Registers a consumable mushroom so the mushroom refusal can be reached; Dispose removes
        // it from the database again.
        _made.Add(Db.AddNewItem("ShelfShroom", Item.ItemTags.Consumable | Item.ItemTags.Mushroom));
        float trust = pig.Trust;
        Assert.True(Feed(pig, Hold("Apple Berry Red")));
        Host.Frames(2);
        Assert.True(Host.Said(Said("food.ate", "Apple Berry Red")));
        Assert.True(pig.Trust > trust);
        Assert.Null(Host.Me.data.currentItem);

        Feed(pig, Hold("ShelfShroom"));
        Assert.True(Host.Said(Said("food.refuse.mushroom", "ShelfShroom")));
        Assert.NotNull(Host.Me.data.currentItem);

        Feed(pig, Hold("Iceberg"));
        // The item is spawned by its database name, but the message uses "Iceberg Lettuce", so the
        // item text is the item's shown name rather than the spawn key.
        Assert.True(Host.Said(Said("food.ate_favourite", "Iceberg Lettuce")));
    }

    [Fact]
    public void TheTrustMessageComesWithTheFeedThatReachesItsLevel()
    {
        // Trust is remembered per pig across summons, so the old value is kept here and restored
        // in finally for later tests.
        float kept = PigSummoner.TrustOf(Host.Gerda);
        PigSummoner.RememberTrust(Host.Gerda, 0.5f);
        try
        {
            GuineaPig pig = Host.Call(Host.Gerda);
            string trusted = Lang.ForPig(Host.Gerda, "trust.2");
            Feed(pig, Hold("Apple Berry Red")); // 0.58: still level 1
            Assert.False(Host.Said(trusted));
            Feed(pig, Hold("Apple Berry Red")); // 0.66: level 2
            Assert.True(Host.Said(trusted));
        }
        finally { PigSummoner.RememberTrust(Host.Gerda, kept); }
    }

    [Fact]
    public void APigBegsWhileSomeoneNearbyHoldsFood()
    {
        GuineaPig pig = Host.Call(Host.Gerda);
        Assert.False(pig.Visual.Begging);
        Hold("Apple Berry Red");
        // Begging shows both on the visual and in the private _activity state; Until polls for up
        // to 10 seconds of 60 fps frames.
        Assert.True(Host.Until(() => pig.Visual.Begging && Field<PigActivity>(pig, "_activity") == PigActivity.Beg));
        Assert.Equal(PigDoing.Begging, pig.Info("en").Doing);
        Host.Me.Drop();
        Assert.True(Host.Until(() => !pig.Visual.Begging));
    }

    [Fact]
    public void ThePeaJarSnackRunsItsPhasesAndEnds()
    {
        GuineaPig pig = Host.Call(Host.Gerda);
        Item jar = Hold("PeaJar");
        Assert.True(Feed(pig, jar));
        var phases = new List<JarPhase> { JarPhase.None };
        // Runs at most 400 frames of 0.05 s, which is 20 simulated seconds, and stops once a
        // change was seen and the phase is back at None.
        for (int i = 0; i < 400 && (phases.Count < 2 || phases[^1] != JarPhase.None); i++)
        {
            Host.Frames(1, 0.05f);
            if (Field<JarPhase>(pig, "_jarPhase") is var phase && phase != phases[^1]) phases.Add(phase);
        }
        Assert.Equal([JarPhase.None, JarPhase.Approach, JarPhase.Poke, JarPhase.Back, JarPhase.Nibble, JarPhase.None], phases);
        Assert.Equal(4, Treats.PeaJarParts.UsesLeft(jar));
    }

    [Fact]
    public void PigsApiTellsSubscribersOfSummonedAndFed()
    {
        var heard = new List<string>();
        System.Action<PigHappening, PigInfo, Character, PigInfo?, string?, string?> listen = (h, p, _, _, _, _) => heard.Add($"{h} {p.Key} {p.Name}");
        PigsApi.Happened += listen;
        try
        {
            Feed(Host.Call(Host.Frida), Hold("Apple Berry Red"));
            Host.Frames(2);
        }
        finally { PigsApi.Happened -= listen; }
        Assert.Contains("Summoned frida Frida", heard);
        Assert.Contains("Fed frida Frida", heard);
    }

    [Fact]
    public void APlayerWithoutTheModSendsThePigsHomeUntilTheyLeaveAndANewRoomGivesItsPlayersTheGraceAgain()
    {
        PhotonNetwork.ResetRoom();
        Host.Call(Host.Gerda);
        var bob = PhotonNetwork.AddPlayer("Bob");
        // 120 frames of 0.1 s are 12 simulated seconds, past the grace, so the pigs are sent home
        // and the missing-mod line names the player.
        Host.Frames(120, 0.1f);
        Assert.Empty(PigSummoner.MyPigs());
        Assert.True(Host.Said(Lang.Get("menu.missing_mod", ("names", "Bob"))));
        PigSummoner.Instance.SetWanted(Host.Frida, true);
        Assert.False(PigSummoner.IsWanted(Host.Frida));
        PhotonNetwork.RemovePlayer(bob);
        Assert.True(Host.Until(() => PigSummoner.MyPigs().Any(p => p.Def.Key == "gerda")));

        // The next room numbers its players afresh: Carol gets Bob's number, and her version arrives a few seconds late.
        PhotonNetwork.ResetRoom();
        var carol = PhotonNetwork.AddPlayer("Carol");
        // Four seconds pass without the property; then the version is set under the plug-in's key,
        // as a player with the mod would set it.
        Host.Frames(40, 0.1f);
        carol.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { "GuineaPigsAndTreats", Plugin.Version } });
        Host.Frames(80, 0.1f);
        Assert.NotEmpty(PigSummoner.MyPigs());
        Assert.False(Host.Said(Lang.Get("menu.missing_mod", ("names", "Carol"))));
    }

    [Fact]
    public void FoodRulesDecideInTheirOrder()
    {
        // Builds an item on an inactive GameObject, so Unity holds back Awake on the added
        // components; action components come first, then Item, and a fresh ItemCooking is assigned
        // to it.
        Item Make(string name, Item.ItemTags tags, params System.Type[] actions)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            _made.Add(go);
            foreach (var type in actions) go.AddComponent(type);
            Item item = go.AddComponent<Item>();
            (item.itemTags, item.cooking) = (tags, go.AddComponent<ItemCooking>());
            return item;
        }
        FoodVerdict V(string name, Item.ItemTags tags, params System.Type[] actions) => FoodRules.Evaluate(Make(name, tags, actions));
        const Item.ItemTags food = Item.ItemTags.Consumable, bag = Item.ItemTags.Packaged;
        System.Type eats = typeof(Action_RestoreHunger), poison = typeof(Action_InflictPoison), status = typeof(Action_ModifyStatus);

        Item treat = Make("x", food | Item.ItemTags.Mushroom);
        treat.itemID = Db.Find("Iceberg").itemID;
        Assert.Equal(FoodVerdict.Favourite, FoodRules.Evaluate(treat));
        treat.cooking.timesCookedLocal = 1;
        // Named "x" but carrying Iceberg's ID, the treat is Favourite despite its Mushroom tag;
        // once cooked it becomes Cooked, so cooking outranks the favourite check.
        Assert.Equal(FoodVerdict.Cooked, FoodRules.Evaluate(treat));

        Assert.Equal(FoodVerdict.Mushroom, V("Apple Berry Red", food | Item.ItemTags.Mushroom, poison));
        Assert.Equal(FoodVerdict.Poisonous, V("Apple Berry Red", food, poison));
        Item cure = Make("Apple Berry Red", food, status);
        (cure.GetComponent<Action_ModifyStatus>().statusType, cure.GetComponent<Action_ModifyStatus>().changeAmount) = (STATUSTYPE.Poison, -0.2f);
        Assert.Equal(FoodVerdict.Accepted, FoodRules.Evaluate(cure));
        Item cursed = Make("Mystery", food, eats, typeof(Action_ApplyAffliction));
        cursed.GetComponent<Action_ApplyAffliction>().extraAfflictions =
            [null!, new Affliction_AdjustStatus { statusType = STATUSTYPE.Spores, statusAmount = 0.1f }];
        Assert.Equal(FoodVerdict.Poisonous, FoodRules.Evaluate(cursed));

        Assert.Equal(FoodVerdict.Suspicious, V("Mandrake(Clone)", food, eats));
        Assert.Equal(FoodVerdict.Fatty, V("Item_Coconut", food, eats));
        // An egg that is also Packaged is judged Animal, so the animal check comes before the
        // packaged one.
        Assert.Equal(FoodVerdict.Animal, V("Egg", food | bag, eats));
        Assert.Equal(FoodVerdict.Packaged, V("Granola", bag));
        Assert.Equal(FoodVerdict.Accepted, V("Mystery", food, eats));
        Assert.Equal(FoodVerdict.NotFood, V("Mystery", food));
    }
}
