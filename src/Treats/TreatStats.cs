/*
 * Holds the five amounts that TreatDefinition.Stats picks per kind and cooked level; past level 3,
 * Poison rises 0.1 per level, so cooked 5 gives 0.2.
 */
namespace GuineaPigsAndTreats.Treats;

/// <summary>What eating a treat does to a pig.</summary>
internal readonly struct TreatStats
{
    public readonly float Hunger;
    public readonly float Stamina;
    public readonly float Cooling;
    public readonly float Poison;
    /// <summary>
    /// Set by Stats only in its default branch at cooked 0, such as raw zucchini.
    /// </summary>
    public readonly float PoisonOverTime;

    public TreatStats(float hunger, float stamina, float cooling, float poison, float poisonOverTime)
    {
        Hunger = hunger;
        Stamina = stamina;
        Cooling = cooling;
        Poison = poison;
        PoisonOverTime = poisonOverTime;
    }
}
