using System.Collections.Generic;
using System.Linq;
using GuineaPigsAndTreats.Food;
using GuineaPigsAndTreats.Pigs;
using PEAKLib.Items.ItemAcceptor;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Zorro.Core;
using static CharacterAfflictions;

namespace GuineaPigsAndTreats.Tests;

[Collection("Host")]
public class FoodTests
{
    public FoodTests() => Host.Clean();

    private static ItemDatabase Db => SingletonAsset<ItemDatabase>.Instance;

    private static Item Hold(string name)
    {
        Item item = ItemDatabase.Spawn(name, new Vector3(0f, 0f, 1f));
        Host.Me.Hold(item);
        return item;
    }

    private static bool Feed(GuineaPig pig, Item item) => ItemAcceptorHooks.TryAccept(item, pig.gameObject, Host.Me);

    private static void DropHeld()
    {
        Item held = Host.Me.data.currentItem;
        if (held != null) { Host.Me.Drop(); PhotonNetwork.Destroy(held.gameObject); }
    }

    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(o)!;

    private static string Said(string key, string item) => Lang.ForPig(Host.Gerda, key, ("item", item));

    [Fact]
    public void ACalledPigEatsFruitRefusesWhatHarmsItAndLovesATreat()
    {
        GuineaPig pig = Host.Call(Host.Gerda);
        if (Db.Find("ShelfShroom") == null) Db.AddNewItem("ShelfShroom", Item.ItemTags.Consumable | Item.ItemTags.Mushroom);
        if (Db.Find("Rope") == null) Db.AddNewItem("Rope", Item.ItemTags.None, hunger: 0f);
        try
        {
            float trust = pig.Trust;
            Assert.True(Feed(pig, Hold("Apple Berry Red")));
            Host.Frames(2);
            Assert.True(Host.Said(Said("food.ate", "Apple Berry Red")));
            Assert.True(pig.Trust > trust);
            Assert.Null(Host.Me.data.currentItem);

            Feed(pig, Hold("ShelfShroom"));
            Item cooked = Hold("Apple Berry Red");
            cooked.cooking.FinishCooking();
            Feed(pig, cooked);
            Feed(pig, Hold("Rope"));
            Assert.True(Host.Said(Said("food.refuse.mushroom", "ShelfShroom")));
            Assert.True(Host.Said(Said("food.refuse.cooked", "Apple Berry Red")));
            Assert.True(Host.Said(Said("food.refuse.not_food", "Rope")));
            Assert.Equal("Rope", Host.Me.data.currentItem.name.Replace("(Clone)", ""));

            Feed(pig, Hold("Iceberg"));
            Assert.True(Host.Said(Said("food.ate_favourite", "Iceberg Lettuce")));
        }
        finally { DropHeld(); }
    }

    [Fact]
    public void APigBegsWhileSomeoneNearbyHoldsFood()
    {
        GuineaPig pig = Host.Call(Host.Gerda);
        Assert.False(pig.Visual.Begging);
        Hold("Apple Berry Red");
        try
        {
            Assert.True(Host.Until(() => pig.Visual.Begging && Field<PigActivity>(pig, "_activity") == PigActivity.Beg));
            Assert.Equal(PigDoing.Begging, pig.Info("en").Doing);
        }
        finally { DropHeld(); }
        Assert.True(Host.Until(() => !pig.Visual.Begging));
    }

    [Fact]
    public void ThePeaJarSnackRunsItsPhasesAndEnds()
    {
        GuineaPig pig = Host.Call(Host.Gerda);
        Item jar = Hold("PeaJar");
        try
        {
            Assert.True(Feed(pig, jar));
            var phases = new List<GuineaPig.JarPhase>();
            for (int i = 0; i < 400 && (phases.Count == 0 || phases[^1] != GuineaPig.JarPhase.None); i++)
            {
                Host.Frames(1, 0.05f);
                var phase = Field<GuineaPig.JarPhase>(pig, "_jarPhase");
                if (phases.Count == 0 ? phase != GuineaPig.JarPhase.None : phases[^1] != phase) phases.Add(phase);
            }
            Assert.Equal(new[] { GuineaPig.JarPhase.Approach, GuineaPig.JarPhase.Poke, GuineaPig.JarPhase.Back,
                                 GuineaPig.JarPhase.Nibble, GuineaPig.JarPhase.None }, phases);
            Assert.Equal(4, Treats.PeaJarParts.UsesLeft(jar));
        }
        finally { DropHeld(); }
    }

    [Fact]
    public void PigsApiTellsSubscribersOfSummonedAndFed()
    {
        var heard = new List<(PigHappening, PigInfo)>();
        System.Action<PigHappening, PigInfo, Character, PigInfo?, string?, string?> listen = (h, p, _, _, _, _) => heard.Add((h, p));
        PigsApi.Happened += listen;
        try
        {
            GuineaPig pig = Host.Call(Host.Frida);
            Feed(pig, Hold("Apple Berry Red"));
            Host.Frames(2);
        }
        finally { PigsApi.Happened -= listen; DropHeld(); }
        Assert.Contains(heard, e => e.Item1 == PigHappening.Summoned && e.Item2.Key == "frida" && e.Item2.Name == "Frida");
        Assert.Contains(heard, e => e.Item1 == PigHappening.Fed && e.Item2.Key == "frida" && e.Item2.Name == "Frida");
    }

    [Fact]
    public void APlayerWithoutTheModSendsThePigsHomeUntilTheyLeave()
    {
        Host.Call(Host.Gerda);
        var bob = PhotonNetwork.AddPlayer("Bob");
        try
        {
            Host.Frames(120, 0.1f);
            Assert.Empty(PigSummoner.MyPigs());
            string warning = Lang.Get("menu.missing_mod", ("names", "Bob"));
            Assert.True(Host.Said(warning));
            PigSummoner.Instance.SetWanted(Host.Frida, true);
            Assert.False(PigSummoner.IsWanted(Host.Frida));
        }
        finally { PhotonNetwork.RemovePlayer(bob); }
        Assert.True(Host.Until(() => PigSummoner.MyPigs().Any(p => p.Def.Key == "gerda")));
    }

    [Fact]
    public void FoodRulesDecideInTheirOrder()
    {
        var made = new List<GameObject>();
        Item Make(string name, Item.ItemTags tags, params System.Type[] actions)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            made.Add(go);
            Item item = go.AddComponent<Item>();
            item.itemTags = tags;
            item.cooking = go.AddComponent<ItemCooking>();
            foreach (var type in actions) go.AddComponent(type);
            return item;
        }
        FoodVerdict Eval(Item item) => FoodRules.Evaluate(item);
        const Item.ItemTags food = Item.ItemTags.Consumable;
        var hunger = typeof(Action_RestoreHunger);
        try
        {
            Item treat = Make("x", food | Item.ItemTags.Mushroom);
            treat.itemID = Db.Find("Iceberg").itemID;
            Assert.Equal(FoodVerdict.Favourite, Eval(treat));
            treat.cooking.timesCookedLocal = 1;
            Assert.Equal(FoodVerdict.Cooked, Eval(treat));

            Assert.Equal(FoodVerdict.Mushroom, Eval(Make("Apple Berry Red", food | Item.ItemTags.Mushroom, typeof(Action_InflictPoison))));
            Assert.Equal(FoodVerdict.Poisonous, Eval(Make("Apple Berry Red", food, typeof(Action_InflictPoison))));
            Item cure = Make("Apple Berry Red", food, typeof(Action_ModifyStatus));
            cure.GetComponent<Action_ModifyStatus>().statusType = STATUSTYPE.Poison;
            cure.GetComponent<Action_ModifyStatus>().changeAmount = -0.2f;
            Assert.Equal(FoodVerdict.Accepted, Eval(cure));
            Item cursed = Make("Mystery", food, hunger, typeof(Action_ApplyAffliction));
            cursed.GetComponent<Action_ApplyAffliction>().extraAfflictions =
                new Affliction[] { null!, new Affliction_AdjustStatus { statusType = STATUSTYPE.Spores, statusAmount = 0.1f } };
            Assert.Equal(FoodVerdict.Poisonous, Eval(cursed));

            Assert.Equal(FoodVerdict.Suspicious, Eval(Make("Mandrake", food, hunger)));
            Assert.Equal(FoodVerdict.Fatty, Eval(Make("Item_Coconut", food, hunger)));
            Assert.Equal(FoodVerdict.Animal, Eval(Make("Egg", food | Item.ItemTags.Contestant, hunger)));
            Assert.Equal(FoodVerdict.Packaged, Eval(Make("Granola", Item.ItemTags.Contestant)));
            Assert.Equal(FoodVerdict.Accepted, Eval(Make("Mystery", food, hunger)));
            Assert.Equal(FoodVerdict.NotFood, Eval(Make("Mystery", food)));
            Assert.Equal(FoodVerdict.NotFood, Eval(Make("Rope(Clone)", Item.ItemTags.None, hunger)));
        }
        finally { made.ForEach(go => Object.Destroy(go)); }
    }
}
