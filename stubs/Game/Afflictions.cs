// Stand-in for the game's CharacterAfflictions (status meters) and Peak.Afflictions (timed effects on a
// character); the game cannot be had here. Methods the plug-in patches are real and not inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using UnityEngine;

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Injury,
        Hunger,
        Cold,
        Poison,
        Curse,
        Drowsy,
        Weight,
        Hot,
        Thorns,
        Spores,
    }

    // Statuses that wear off by themselves, per second; hunger grows instead.
    private const float NaturalDecrease = 0.01f;
    private const float HungerPerSecond = 0.0005f;

    public Character character;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    public List<Affliction> afflictionList = new List<Affliction>();

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false)
    {
        if (amount <= 0f || character == null || character.data.dead) return;
        currentStatuses[(int)statusType] = Mathf.Clamp01(currentStatuses[(int)statusType] + amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool decreasedNaturally = false)
    {
        if (amount <= 0f) return;
        currentStatuses[(int)statusType] = Mathf.Max(0f, currentStatuses[(int)statusType] - amount);
    }

    // Curse stays unless told otherwise, as it is not something food or rest can take away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearAllStatus(bool excludeCurse = true)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
        {
            if (excludeCurse && i == (int)STATUSTYPE.Curse) continue;
            currentStatuses[i] = 0f;
        }
        foreach (Affliction affliction in afflictionList) affliction.OnRemoved();
        afflictionList.Clear();
    }

    public void AddAffliction(Affliction affliction)
    {
        if (affliction == null || character == null || character.data.dead) return;
        affliction.character = character;
        affliction.timeElapsed = 0f;
        afflictionList.Add(affliction);
        affliction.OnApplied();
    }

    public bool HasAffliction(Affliction.AfflictionType type) => afflictionList.Exists(a => a.GetAfflictionType() == type);

    private void Update()
    {
        if (character == null || character.data.dead) return;
        float dt = Time.deltaTime;
        for (int i = afflictionList.Count - 1; i >= 0; i--)
        {
            Affliction affliction = afflictionList[i];
            affliction.timeElapsed += dt;
            affliction.UpdateEffect(dt);
            if (affliction.timeElapsed >= affliction.totalTime)
            {
                afflictionList.RemoveAt(i);
                affliction.OnRemoved();
            }
        }
        AddStatus(STATUSTYPE.Hunger, HungerPerSecond * dt);
        foreach (STATUSTYPE type in new[] { STATUSTYPE.Poison, STATUSTYPE.Hot, STATUSTYPE.Cold, STATUSTYPE.Drowsy })
        {
            // Poison does not wear off while a poison effect is still building it up.
            if (type == STATUSTYPE.Poison && HasAffliction(Affliction.AfflictionType.Poison)) continue;
            if (GetCurrentStatus(type) > 0f) SubtractStatus(type, NaturalDecrease * dt, false, decreasedNaturally: true);
        }
    }
}

namespace Peak.Afflictions
{
    // A timed effect on a character.
    public abstract class Affliction
    {
        public enum AfflictionType
        {
            Poison,
            AdjustStatus,
            Drowsiness,
            Ghost_Curse,
            Weight_Lethargy,
            Steam_Damage,
            CurseOfLoneliness,
            CurseOfIce,
        }

        public float totalTime;
        public float timeElapsed;
        public Character character;

        public abstract AfflictionType GetAfflictionType();

        public virtual void OnApplied()
        {
        }

        public virtual void UpdateEffect(float deltaTime)
        {
        }

        public virtual void OnRemoved()
        {
        }

        // Each character gets an instance of its own.
        public virtual Affliction Copy() => (Affliction)MemberwiseClone();

        protected CharacterAfflictions Afflictions => character != null ? character.refs.afflictions : null;
    }

    // Raises (or, with a negative amount, lowers) one status once, when applied.
    public class Affliction_AdjustStatus : Affliction
    {
        public CharacterAfflictions.STATUSTYPE statusType;
        public float statusAmount;

        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustStatus;

        public override void OnApplied()
        {
            if (statusAmount >= 0f) Afflictions?.AddStatus(statusType, statusAmount);
            else Afflictions?.SubtractStatus(statusType, -statusAmount);
        }
    }

    // Builds up poison at a fixed rate after a delay.
    public class Affliction_PoisonOverTime : Affliction
    {
        public float delayBeforeEffect;
        public float statusPerSecond;

        public Affliction_PoisonOverTime(float duration, float delay, float perSecond)
        {
            totalTime = delay + duration;
            delayBeforeEffect = delay;
            statusPerSecond = perSecond;
        }

        public override AfflictionType GetAfflictionType() => AfflictionType.Poison;

        public override void UpdateEffect(float deltaTime)
        {
            if (timeElapsed > delayBeforeEffect)
            {
                Afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, statusPerSecond * deltaTime);
            }
        }
    }
}
