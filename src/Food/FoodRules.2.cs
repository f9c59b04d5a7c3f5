/*
 * Sorts an offered item into one FoodVerdict by testing its cooking state, treat status, tags,
 * harmful item actions and membership of name sets, in a fixed order. Names come from PrefabName,
 * so a cloned instance matches the same set entry as its prefab. The first test that matches
 * decides, so the order of checks in Evaluate sets the precedence between overlapping rules.
 */
using System.Collections.Generic;
using GuineaPigsAndTreats.Treats;
using Peak.Afflictions;
using UnityEngine;
using Zorro.Core;

namespace GuineaPigsAndTreats.Food;

/// <summary>
/// How a pig judges an item offered to it.
/// </summary>
internal static class FoodRules
{
    // Fruit, berries and roots.
    private static readonly HashSet<string> FruitsAndVegetables = new()
    {
        "Apple Berry Red", "Apple Berry Yellow",
        "Berrynana Blue", "Berrynana Brown", "Berrynana Yellow",
        "Clusterberry Black", "Clusterberry Red", "Clusterberry Yellow", "Clusterberry_UNUSED",
        "Kingberry Purple", "Winterberry Orange", "Winterberry Yellow",
        "Item_Coconut_half", "MedicinalRoot",
    };
    private static readonly HashSet<string> Sweets = new() { "Marshmallow", "Item_Honeycomb", "Lollipop", "Lollipop_Prop" };
    private static readonly HashSet<string> AnimalFood = new() { "Egg", "EggRaven", "EggTurkey", "Scorpion", "Bugfix", "FrogLegs", "EarlyWorm", "Glizzy", "Glizzy_CattailVariant" };
    private static readonly HashSet<string> Spicy = new() { "Pepper Berry" };
    private static readonly HashSet<string> Thorny = new() { "Prickleberry_Gold", "Prickleberry_Red" };
    private static readonly HashSet<string> Sleepy = new() { "Napberry" };
    private static readonly HashSet<string> Suspicious = new() { "Mandrake", "Mandrake_Hidden" };

    /// <summary>
    /// Affliction types that make an applied affliction harmful by type alone, whatever its
    /// amounts.
    /// </summary>
    private static readonly HashSet<Affliction.AfflictionType> HarmfulAfflictions = new()
    {
        Affliction.AfflictionType.Curse, Affliction.AfflictionType.InfectionSporesContact,
        Affliction.AfflictionType.Hot, Affliction.AfflictionType.Poison,
        Affliction.AfflictionType.OutOfStamina, Affliction.AfflictionType.ClusterPoisoning,
        Affliction.AfflictionType.ClusterIntoxication,
    };
    /// <summary>
    /// Status types that count as harmful only when something raises them; lowering one, as a cure
    /// does, is not harmful.
    /// </summary>
    private static readonly HashSet<CharacterAfflictions.STATUSTYPE> HarmfulStatuses = new()
    {
        CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Poison,
        CharacterAfflictions.STATUSTYPE.Curse, CharacterAfflictions.STATUSTYPE.Spores,
        CharacterAfflictions.STATUSTYPE.Thorns,
    };

    public static FoodVerdict Evaluate(Item item)
    {
        var name = PrefabName(item);

        // Cooking is checked first, so a cooked treat or cooked mushroom is judged Cooked.
        if (item.cooking != null && item.cooking.timesCookedLocal > 0) return FoodVerdict.Cooked;
        // A treat outranks every tag and effect below, including harmful ones.
        if (TreatItems.IsTreat(item)) return FoodVerdict.Favourite;
        if (item.itemTags.HasFlag(Item.ItemTags.Mushroom)) return FoodVerdict.Mushroom;
        // Harmful actions come before the name sets, so a listed fruit that carries a poison
        // action is Poisonous, not Edible.
        if (IsHarmful(item)) return FoodVerdict.Poisonous;
        if (Suspicious.Contains(name)) return FoodVerdict.Suspicious;
        if (FruitsAndVegetables.Contains(name)) return FoodVerdict.Edible;
        if (Spicy.Contains(name)) return FoodVerdict.Spicy;
        if (Thorny.Contains(name)) return FoodVerdict.Thorny;
        if (Sleepy.Contains(name)) return FoodVerdict.Sleepy;
        if (Sweets.Contains(name)) return FoodVerdict.Sweet;
        if (AnimalFood.Contains(name)) return FoodVerdict.Animal;
        // Only items in none of the named sets reach the tag checks; a Food-tagged item is Edible
        // only with a hunger-restoring action, otherwise NotFood.
        if (item.itemTags.HasFlag(Item.ItemTags.Packaged)) return FoodVerdict.Packaged;
        if (item.itemTags.HasFlag(Item.ItemTags.Food) && FillsYouUp(item)) return FoodVerdict.Edible;
        return FoodVerdict.NotFood;
    }

    /// <summary>
    /// Prefers the database prefab's name for the item's ID; without a database or entry it strips
    /// "(Clone)" from the instance name, so "Egg(Clone)" gives "Egg".
    /// </summary>
    public static string PrefabName(Item item)
    {
        var database = SingletonAsset<ItemDatabase>.Instance;
        if (database != null && database.itemLookup.TryGetValue(item.itemID, out var prefab) && prefab != null)
            return prefab.name;
        return item.name.Replace("(Clone)", "").Trim();
    }

    private static bool FillsYouUp(Item item) => item.GetComponent<Action_RestoreHunger>() != null;

    /// <summary>
    /// Scans every ItemAction on the item and stops at the first harmful one; an item with no
    /// actions is harmless.
    /// </summary>
    private static bool IsHarmful(Item item)
    {
        foreach (var action in item.GetComponents<ItemAction>())
        {
            switch (action)
            {
                case Action_InflictPoison:
                case Action_RandomMushroomEffect:
                case Action_Die:
                case Action_BecomeSkeleton:
                    return true;

                // A positive changeAmount adds to the status, so raising Poison is harmful while
                // lowering Injury is not.
                case Action_ModifyStatus status when status.changeAmount > 0f && HarmfulStatuses.Contains(status.statusType):
                    return true;

                case Action_ApplyAffliction apply when IsHarmful(apply):
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The main affliction and each extra one are checked; null entries are skipped.
    /// </summary>
    private static bool IsHarmful(Action_ApplyAffliction apply)
    {
        if (apply.affliction != null && IsHarmful(apply.affliction)) return true;
        if (apply.extraAfflictions != null)
            foreach (var extra in apply.extraAfflictions)
                if (extra != null && IsHarmful(extra)) return true;
        return false;
    }

    private static bool IsHarmful(Affliction affliction)
    {
        if (HarmfulAfflictions.Contains(affliction.GetAfflictionType())) return true;
        // Beyond the type list, an affliction that raises a harmful status is harmful too.
        return affliction is Affliction_AdjustStatus status
               && status.statusAmount > 0f
               && HarmfulStatuses.Contains(status.statusType);
    }
}
