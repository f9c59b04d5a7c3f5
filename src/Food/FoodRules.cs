using System.Collections.Generic;
using GuineaPigsAndTreats.Treats;
using Peak.Afflictions;

namespace GuineaPigsAndTreats.Food;

/// <summary>What a pig makes of an item.</summary>
internal enum FoodVerdict
{
    NotFood,     // anything that isn't food
    Edible,      // fills you up
    Accepted = Edible, // what the pig eats
    Fatty,
    Favourite,   // a registered treat
    Cooked,
    Mushroom,
    Spicy,       // Pepper Berry
    Thorny,      // Prickleberries
    Poisonous,   // curses and poisons
    Sleepy,      // Napberry
    Sweet,       // candy and honey
    Suspicious,  // Mandrake
    Packaged,    // packaged rations
    Animal,      // eggs, insects and meat
    Dubious,
}

/// <summary>
/// Decides whether a pig eats an item offered to it, and how it reacts.
/// </summary>
internal static class FoodRules
{
    /// <summary>Returns the pig's verdict on one item.</summary>
    public static FoodVerdict Evaluate(Item item)
    {
        // The first match wins, so the order is the rule. Cooked beats even a treat. Mushroom and
        // harmful effects are checked before the name lists, so a listed item that poisons still
        // comes out Poisonous. Suspicious items are checked before plain plants.
        string name = PrefabName(item);

        // A null cooking component counts as never cooked.
        if (item.cooking != null && item.cooking.timesCookedLocal > 0)
            return FoodVerdict.Cooked;
        if (TreatItems.IsTreat(item))
            return FoodVerdict.Favourite;

        if (item.itemTags.HasFlag(Item.ItemTags.Mushroom))
            return FoodVerdict.Mushroom;
        if (IsHarmful(item))
            return FoodVerdict.Poisonous;

        // Warnings that still get eaten.
        if (Suspicious.Contains(name)) return FoodVerdict.Suspicious;

        // Plants and fruit.
        if (FruitsAndVegetables.Contains(name)) return FoodVerdict.Edible;
        if (Spicy.Contains(name)) return FoodVerdict.Spicy;
        if (Thorny.Contains(name)) return FoodVerdict.Thorny;
        if (Fatty.Contains(name)) return FoodVerdict.Fatty;
        if (Sleepy.Contains(name)) return FoodVerdict.Sleepy;
        if (Sweets.Contains(name)) return FoodVerdict.Sweet;
        // Animal matter.
        if (AnimalFood.Contains(name)) return FoodVerdict.Animal;

        // Packaged food keys off the tag, so anything new in a bag is edible too.
        if (item.itemTags.HasFlag(Item.ItemTags.Packaged)) return FoodVerdict.Packaged;

        // And anything else that fills you up. No item ID list: "filling" is defined by what it
        // does when eaten, not by what it is called.
        if (item.itemTags.HasFlag(Item.ItemTags.Consumable) && FillsYouUp(item))
            return FoodVerdict.Edible;

        return FoodVerdict.NotFood;
    }

    /// <summary>
    /// The item's prefab name, which the lists below are keyed on. Resolved through the
    /// database so a pickup and its dropped instance both come out with it.
    /// </summary>
    public static string PrefabName(Item item)
    {
        // Falls back to the instance name when the database or the ID is missing. For example,
        // "Apple Berry Red(Clone)" becomes "Apple Berry Red".
        var db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
        if (db != null && db.itemLookup.TryGetValue(item.itemID, out var original) && original != null)
            return original.name;
        return item.name.Replace("(Clone)", "").Trim();
    }

    /// <summary>True when eating it fills the hunger meter.</summary>
    private static bool FillsYouUp(Item item) =>
        item.GetComponent<Action_RestoreHunger>() != null;

    /// <summary>
    /// True when eating it does something harmful, judged by the item's own scripted effects
    /// rather than a list of names, so anything added to the game later is covered.
    /// </summary>
    private static bool IsHarmful(Item item)
    {
        // Any single harmful action decides the result, whatever else the item does. GetComponents
        // looks only at the item's own GameObject.
        var actions = item.GetComponents<ItemAction>();
        for (int i = 0; i < actions.Length; i++)
        {
            var action = actions[i];
            // Poisons, has a random mushroom effect, kills, or turns you into a skeleton.
            if (action is Action_InflictPoison) return true;
            if (action is Action_RandomMushroomEffect) return true;
            if (action is Action_Die) return true;
            if (action is Action_BecomeSkeleton) return true;

            if (action is Action_ModifyStatus status)
            {
                // Only an increase counts. Lowering a status, or a change of zero, is not harmful.
                if (status.changeAmount > 0 && HarmfulStatuses.Contains(status.statusType)) return true;
                continue;
            }
            if (action is Action_ApplyAffliction apply)
            {
                if (IsHarmful(apply)) return true;
                continue;
            }
        }
        return false;
    }

    private static bool IsHarmful(Action_ApplyAffliction apply)
    {
        // Checks the main affliction and every extra one, skipping null entries.
        if (apply.affliction != null && IsHarmful(apply.affliction)) return true;
        if (apply.extraAfflictions != null)
            foreach (var extra in apply.extraAfflictions)
                if (extra != null && IsHarmful(extra)) return true;
        return false;
    }

    private static bool IsHarmful(Affliction affliction)
    {
        if (HarmfulAfflictions.Contains(affliction.GetAfflictionType())) return true;
        // An adjusting affliction counts only when it raises one of the harmful statuses.
        return affliction is Affliction_AdjustStatus adjust
            && adjust.statusAmount > 0f
            && HarmfulStatuses.Contains(adjust.statusType);
    }

    /// <summary>
    /// Default string comparison is ordinal, so entries must match PrefabName exactly, including
    /// case and spaces.
    /// </summary>
    private static readonly HashSet<string> FruitsAndVegetables = new HashSet<string>
    {
        "Apple Berry Red", "Apple Berry Yellow",
        "Berrynana Blue", "Berrynana Brown", "Berrynana Yellow",
        "Clusterberry Black", "Clusterberry Red", "Clusterberry Yellow", "Clusterberry_UNUSED",
        "Kingberry Purple",
        "Winterberry Orange", "Winterberry Yellow",
        "MedicinalRoot",
    };

    private static readonly HashSet<string> Sweets = new HashSet<string>
    {
        "Marshmallow", "Item_Honeycomb", "Lollipop", "Lollipop_Prop",
    };

    private static readonly HashSet<string> AnimalFood = new HashSet<string>
    {
        "Egg", "EggRaven", "EggTurkey",
        "Scorpion", "Bugfix", "FrogLegs", "EarlyWorm",
        "Glizzy", "Glizzy_CattailVariant",
    };

    private static readonly HashSet<string> Spicy = new HashSet<string>
    {
        "Pepper Berry",
    };

    private static readonly HashSet<string> Thorny = new HashSet<string>
    {
        "Prickleberry_Gold", "Prickleberry_Red",
    };

    private static readonly HashSet<string> Fatty = new HashSet<string>
    {
        "Item_Coconut_half", "Item_Coconut",
    };

    private static readonly HashSet<string> Sleepy = new HashSet<string>
    {
        "Napberry",
    };

    private static readonly HashSet<string> Suspicious = new HashSet<string>
    {
        "Mandrake", "Mandrake_Hidden",
    };

    /// <summary>Afflictions that harm, judged by what they do rather than where they came from.</summary>
    private static readonly HashSet<Affliction.AfflictionType> HarmfulAfflictions = new HashSet<Affliction.AfflictionType>
    {
        Affliction.AfflictionType.Poison,
        Affliction.AfflictionType.Drowsiness,
        Affliction.AfflictionType.Ghost_Curse,
        Affliction.AfflictionType.Weight_Lethargy,
        Affliction.AfflictionType.Steam_Damage,
        Affliction.AfflictionType.CurseOfLoneliness,
        Affliction.AfflictionType.CurseOfIce,
    };

    /// <summary>Statuses whose increase harms the one who eats it.</summary>
    private static readonly HashSet<CharacterAfflictions.STATUSTYPE> HarmfulStatuses = new HashSet<CharacterAfflictions.STATUSTYPE>
    {
        CharacterAfflictions.STATUSTYPE.Injury,
        CharacterAfflictions.STATUSTYPE.Poison,
        CharacterAfflictions.STATUSTYPE.Curse,
        CharacterAfflictions.STATUSTYPE.Spores,
        CharacterAfflictions.STATUSTYPE.Thorns,
    };
}
