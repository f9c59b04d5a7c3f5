// Stand-in for the game's ItemCooking (how many times an item was cooked and what that does to it) and
// AdditionalCookingBehavior; the game cannot be had here. UpdateCookedBehavior is patched by the plug-in.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class AdditionalCookingBehavior
{
    public virtual void Cook(ItemCooking cooking)
    {
    }
}

public class ItemCooking : MonoBehaviour
{
    // Seconds over a lit fire for one level of cooking.
    public const float SecondsPerCook = 5f;

    public int timesCookedLocal;
    // Progress towards the next level, 0 to 1.
    public float cookedAmount;
    public int preCooked;
    public bool disableCooking;
    public bool wreckWhenCooked;
    public bool ignoreDefaultCookBehavior;
    public bool ignoreDefaultPoisonBehavior;
    public AdditionalCookingBehavior[] additionalCookingBehaviors = Array.Empty<AdditionalCookingBehavior>();

    [NonSerialized] private readonly Dictionary<Action_RestoreHunger, float> _rawHunger = new Dictionary<Action_RestoreHunger, float>();

    private void Start()
    {
        if (preCooked > 0 && timesCookedLocal == 0)
        {
            timesCookedLocal = preCooked;
            UpdateCookedBehavior();
        }
    }

    // Heat from a fire: every SecondsPerCook of it cooks the item once more.
    public void AddHeat(float seconds)
    {
        if (disableCooking) return;
        cookedAmount += seconds / SecondsPerCook;
        while (cookedAmount >= 1f && this != null)
        {
            cookedAmount -= 1f;
            FinishCooking();
        }
    }

    public void FinishCooking()
    {
        if (disableCooking) return;
        timesCookedLocal++;
        UpdateCookedBehavior();
        if (wreckWhenCooked) Destroy(gameObject);
    }

    // Well cooked food fills more, burnt food less, and past that it turns poisonous.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCookedBehavior()
    {
        if (!ignoreDefaultCookBehavior)
        {
            float factor = timesCookedLocal switch
            {
                0 => 1f,
                1 or 2 => 1.5f,
                3 => 0.6f,
                _ => 0.3f,
            };
            foreach (Action_RestoreHunger eat in GetComponents<Action_RestoreHunger>())
            {
                if (!_rawHunger.TryGetValue(eat, out float raw)) _rawHunger[eat] = raw = eat.restorationAmount;
                eat.restorationAmount = raw * factor;
            }
        }
        if (!ignoreDefaultPoisonBehavior && timesCookedLocal >= 4)
        {
            Action_ModifyStatus poison = null;
            foreach (Action_ModifyStatus status in GetComponents<Action_ModifyStatus>())
            {
                if (status.statusType == CharacterAfflictions.STATUSTYPE.Poison) poison = status;
            }
            if (poison == null)
            {
                poison = gameObject.AddComponent<Action_ModifyStatus>();
                poison.statusType = CharacterAfflictions.STATUSTYPE.Poison;
                poison.OnConsumed = true;
            }
            poison.changeAmount = 0.1f * (timesCookedLocal - 3);
        }
        if (additionalCookingBehaviors == null) return;
        foreach (AdditionalCookingBehavior behavior in additionalCookingBehaviors)
        {
            behavior?.Cook(this);
        }
    }
}
