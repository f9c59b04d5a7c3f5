namespace GuineaPigsAndTreats.Treats;

/// <summary>
/// Per-state effects of a treat, indexed by how many bites were already taken.
/// From the fourth bite on, a poison penalty of +0.1 per bite after the third
/// is added.
/// </summary>
internal readonly struct TreatStats
{
	public readonly float Hunger;
	public readonly float Stamina;
	public readonly float Cooling;
	public readonly float Poison;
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

internal sealed class TreatDefinition
{
	/// <summary>
	/// Kind selects the branch in Stats, so it must match the Key and Folder it is given with.
	/// </summary>
	public TreatKind Kind { get; init; }

	/// <summary>Internal lookup key.</summary>
	public string Key { get; init; } = "";

	/// <summary>Asset folder name.</summary>
	public string Folder { get; init; } = "";

	/// <summary>Display name (shows in the inventory and prompts).</summary>
	public string ItemName => "GuineaPigs " + Folder;

	/// <summary>Scale multiplier for the 3D model.</summary>
	public float ModelScale { get; init; } = 1f;

	public SpawnPool Pools { get; init; }
	public Rarity Rarity { get; init; }

	public static readonly TreatDefinition Iceberg = new()
	{
		Kind = TreatKind.Iceberg,
		Key = "iceberg",
		Folder = "Iceberg",
		Pools = SpawnPool.Morning | SpawnPool.Random,
		Rarity = Rarity.Generic
	};

	public static readonly TreatDefinition Cucumber = new()
	{
		Kind = TreatKind.Cucumber,
		Key = "cucumber",
		Folder = "Cucumber",
		Pools = SpawnPool.Morning | SpawnPool.Random,
		Rarity = Rarity.Generic
	};

	public static readonly TreatDefinition Zucchini = new()
	{
		Kind = TreatKind.Zucchini,
		Key = "zucchini",
		Folder = "Zucchini",
		Pools = SpawnPool.Morning | SpawnPool.Random,
		Rarity = Rarity.Generic
	};

	/// <summary>
	/// Adding a new treat means listing it here and adding a case in Stats.
	/// </summary>
	public static readonly TreatDefinition[] All = { Iceberg, Cucumber, Zucchini };

	// The only treat that cools down.
	private const float CucumberCooling = 0.3f;

	/// <summary>
	/// 0.01 per second for 6 seconds totals 0.06, the same as poisonOverTime on the first zucchini
	/// bite.
	/// </summary>
	public const float RawZucchiniPoisonPerSecond = 0.01f;
	public const float RawZucchiniPoisonSeconds = 6f;

	/// <summary>How much each extra bite after the third raises poisoning.</summary>
	private const float ExtraPoisonPerBite = 0.1f;

	/// <summary>
	/// cooked is the number of bites already taken. A negative value falls through to the last arm,
	/// where extraPoison is 0.
	/// </summary>
	public TreatStats Stats(int cooked)
	{
		// Only bites counted from 4 up are poisoned. For example, cooked 4 gives 0.1 and cooked 5
		// gives 0.2.
		var extraPoison = cooked >= 4 ? ExtraPoisonPerBite * (cooked - 3) : 0f;
		switch (Kind)
		{
			case TreatKind.Iceberg:
				// Only bites 4+ carry poison.
				return cooked switch
				{
					0 => new TreatStats(hunger: 0.10f, stamina: 0f, cooling: 0f, poison: 0f, poisonOverTime: 0f),
					1 or 2 => new TreatStats(hunger: 0.15f, stamina: 0f, cooling: 0f, poison: 0f, poisonOverTime: 0f),
					3 => new TreatStats(hunger: 0.06f, stamina: 0f, cooling: 0f, poison: 0f, poisonOverTime: 0f),
					_ => new TreatStats(hunger: 0.03f, stamina: 0f, cooling: 0f, poison: extraPoison, poisonOverTime: 0f)
				};
			case TreatKind.Cucumber:
				// Cooling only on the first bite.
				return cooked switch
				{
					0 => new TreatStats(hunger: 0.08f, stamina: 0.10f, cooling: CucumberCooling, poison: 0f, poisonOverTime: 0f),
					1 or 2 => new TreatStats(hunger: 0.10f, stamina: 0.10f, cooling: 0f, poison: 0f, poisonOverTime: 0f),
					3 => new TreatStats(hunger: 0.04f, stamina: 0f, cooling: 0f, poison: 0f, poisonOverTime: 0f),
					_ => new TreatStats(hunger: 0.02f, stamina: 0f, cooling: 0f, poison: extraPoison, poisonOverTime: 0f)
				};
			// Every kind other than Iceberg and Cucumber gets these zucchini values.
			default:
				// Zucchini: the first bite also poisons over time.
				return cooked switch
				{
					0 => new TreatStats(hunger: 0.08f, stamina: 0.05f, cooling: 0f, poison: 0f, poisonOverTime: 0.06f),
					1 or 2 => new TreatStats(hunger: 0.50f, stamina: 0.05f, cooling: 0f, poison: 0f, poisonOverTime: 0f),
					3 => new TreatStats(hunger: 0.20f, stamina: 0f, cooling: 0f, poison: 0f, poisonOverTime: 0f),
					_ => new TreatStats(hunger: 0.08f, stamina: 0f, cooling: 0f, poison: extraPoison, poisonOverTime: 0f)
				};
		}
	}
}
