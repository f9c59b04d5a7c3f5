// Stand-in for the game's item actions: ItemAction (the base every Action_* derives from, with its triggers)
// and the Action_* effects the plug-in reads or adds; the game cannot be had here.
using Peak.Afflictions;
using UnityEngine;

public abstract class ItemAction : MonoBehaviour
{
    // Which item event runs the action.
    public bool OnPressed;
    public bool OnHeld;
    public bool OnReleased;
    public bool OnCastFinished;
    public bool OnCancelled;
    public bool OnSecondaryCastFinished;
    public bool OnSecondaryPressed;
    public bool OnSecondaryHeld;
    public bool OnSecondaryCancelled;
    public bool OnConsumed;

    private Item _item;

    public Item item
    {
        get
        {
            if (_item == null) _item = GetComponent<Item>();
            return _item;
        }
    }

    // The one using the item.
    public Character character => item != null ? item.holderCharacter : null;

    public virtual void RunAction()
    {
    }

    protected CharacterAfflictions Afflictions =>
        character != null && character.refs != null ? character.refs.afflictions : null;
}

public class Action_PlayAnimation : ItemAction
{
}

public class Action_Consume : ItemAction
{
    public override void RunAction() => item.Consume();
}

// Takes one use off; the last use consumes the item.
public class Action_ReduceUses : ItemAction
{
    public override void RunAction()
    {
        OptionableIntItemData uses = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!uses.HasData)
        {
            uses.HasData = true;
            uses.Value = Mathf.Max(1, item.totalUses);
        }
        uses.Value--;
        if (uses.Value <= 0) item.Consume();
    }
}

public class Action_RestoreHunger : ItemAction
{
    public float restorationAmount;

    public override void RunAction() =>
        Afflictions?.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, restorationAmount);
}

public class Action_GiveExtraStamina : ItemAction
{
    public float amount;

    public override void RunAction()
    {
        if (character != null) character.AddExtraStamina(amount);
    }
}

// A positive change adds to the status, a negative one takes from it.
public class Action_ModifyStatus : ItemAction
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;

    public override void RunAction()
    {
        CharacterAfflictions afflictions = Afflictions;
        if (afflictions == null) return;
        if (changeAmount >= 0f) afflictions.AddStatus(statusType, changeAmount);
        else afflictions.SubtractStatus(statusType, -changeAmount);
    }
}

// Poison that builds up at poisonPerSecond for inflictionTime seconds, after a delay.
public class Action_InflictPoison : ItemAction
{
    public float inflictionTime = 5f;
    public float poisonPerSecond = 0.01f;
    public float delay;

    public override void RunAction() =>
        Afflictions?.AddAffliction(new Affliction_PoisonOverTime(inflictionTime, delay, poisonPerSecond));
}

public class Action_ApplyAffliction : ItemAction
{
    public Affliction affliction;
    public Affliction[] extraAfflictions;

    public override void RunAction()
    {
        CharacterAfflictions afflictions = Afflictions;
        if (afflictions == null) return;
        if (affliction != null) afflictions.AddAffliction(affliction.Copy());
        if (extraAfflictions == null) return;
        foreach (Affliction extra in extraAfflictions)
        {
            if (extra != null) afflictions.AddAffliction(extra.Copy());
        }
    }
}

// One of a few statuses, picked at random.
public class Action_RandomMushroomEffect : ItemAction
{
    private static readonly CharacterAfflictions.STATUSTYPE[] Effects =
    {
        CharacterAfflictions.STATUSTYPE.Poison,
        CharacterAfflictions.STATUSTYPE.Drowsy,
        CharacterAfflictions.STATUSTYPE.Hunger,
    };

    public float amount = 0.1f;

    public override void RunAction() =>
        Afflictions?.AddStatus(Effects[Random.Range(0, Effects.Length)], amount);
}

public class Action_Die : ItemAction
{
    public override void RunAction()
    {
        if (character != null) character.Die();
    }
}

public class Action_BecomeSkeleton : ItemAction
{
    public override void RunAction()
    {
        if (character == null) return;
        character.data.isSkeleton = true;
        character.Die();
    }
}
