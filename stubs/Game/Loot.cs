// Stand-in for the game's loot: SpawnPool, Rarity, ItemRarityOverride, LootData (the weighted loot table built
// from the item database), Spawner and its kinds BerryBush and Luggage; the game cannot be had here.
// Spawner.TrySpawnItems and BerryBush.SpawnItems are patched by the plug-in.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

[Flags]
public enum SpawnPool
{
    None = 0,
    Luggage = 1 << 0,
    LuggageRare = 1 << 1,
    Beach = 1 << 2,
    Shore = 1 << 3,
    Tropics = 1 << 4,
    LowerTrunk = 1 << 5,
    UpperTrunk = 1 << 6,
}

public enum Rarity
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
}

[Serializable]
public class ItemRarityOverride
{
    public SpawnPool pool;
    public Rarity rarity;
}

public class LootData : MonoBehaviour
{
    // Weight of each rarity in a pool's draw.
    public static readonly Dictionary<Rarity, int> RarityWeights = new Dictionary<Rarity, int>
    {
        { Rarity.Common, 100 },
        { Rarity.Uncommon, 50 },
        { Rarity.Rare, 20 },
        { Rarity.Epic, 8 },
        { Rarity.Legendary, 2 },
    };

    // Pool -> item id -> weight. Built on demand; null means "build again".
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData;

    public SpawnPool spawnLocations;
    public Rarity Rarity;
    public List<ItemRarityOverride> rarityOverrides = new List<ItemRarityOverride>();
    public bool banInSolo;
    public Item useOtherItemForSpawningValidity;

    public Rarity RarityIn(SpawnPool pool)
    {
        if (rarityOverrides != null)
        {
            foreach (ItemRarityOverride o in rarityOverrides)
            {
                if (o != null && o.pool == pool) return o.rarity;
            }
        }
        return Rarity;
    }

    public static void PopulateLootData()
    {
        AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
        if (db == null) return;
        foreach (Item item in db.Objects)
        {
            if (item == null || !item.TryGetComponent(out LootData loot)) continue;
            foreach (SpawnPool pool in Enum.GetValues(typeof(SpawnPool)))
            {
                if (pool == SpawnPool.None || (loot.spawnLocations & pool) == 0) continue;
                if (!AllSpawnWeightData.TryGetValue(pool, out Dictionary<ushort, int> weights))
                {
                    AllSpawnWeightData[pool] = weights = new Dictionary<ushort, int>();
                }
                weights[item.itemID] = RarityWeights[loot.RarityIn(pool)];
            }
        }
    }

    public static float GetPercentageOdds(ushort itemID, SpawnPool pool)
    {
        if (AllSpawnWeightData == null) PopulateLootData();
        if (!AllSpawnWeightData.TryGetValue(pool, out Dictionary<ushort, int> weights)) return 0f;
        int total = 0;
        foreach (int weight in weights.Values) total += weight;
        return total > 0 && weights.TryGetValue(itemID, out int own) ? 100f * own / total : 0f;
    }

    // A weighted draw from the pool; items banned in solo are left out when playing alone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject GetRandomItem(SpawnPool spawnPool)
    {
        if (AllSpawnWeightData == null) PopulateLootData();
        if (!AllSpawnWeightData.TryGetValue(spawnPool, out Dictionary<ushort, int> weights)) return null;
        bool solo = PhotonNetwork.PlayerList.Length <= 1;
        var candidates = new List<(Item Item, int Weight)>();
        int total = 0;
        foreach (KeyValuePair<ushort, int> entry in weights)
        {
            if (!ItemDatabase.TryGetItem(entry.Key, out Item item)) continue;
            if (solo && item.TryGetComponent(out LootData loot) && loot.banInSolo) continue;
            candidates.Add((item, entry.Value));
            total += entry.Value;
        }
        if (total <= 0) return null;
        int roll = UnityEngine.Random.Range(0, total);
        foreach ((Item item, int weight) in candidates)
        {
            roll -= weight;
            if (roll < 0) return item.gameObject;
        }
        return candidates[candidates.Count - 1].Item.gameObject;
    }
}

// Spawns items at its spots when the level starts (on the master client only).
public class Spawner : MonoBehaviour
{
    public enum SpawnMode
    {
        SinglePrefab,
        FromPool,
    }

    public SpawnMode spawnMode = SpawnMode.FromPool;
    public SpawnPool spawnPool;
    public GameObject spawnedObjectPrefab;
    public float baseSpawnChance = 1f;
    public bool spawnOnStart = true;
    public bool spawnKinematic;
    public List<Transform> spawnSpots = new List<Transform>();

    protected virtual void Start()
    {
        if (spawnOnStart && PhotonNetwork.IsMasterClient) TrySpawnItems();
    }

    // Rolls the spawn chance, then spawns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrySpawnItems()
    {
        if (UnityEngine.Random.value <= baseSpawnChance) SpawnItems(spawnSpots);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual List<PhotonView> SpawnItems(List<Transform> spots)
    {
        var spawned = new List<PhotonView>();
        foreach (Transform spot in spots)
        {
            if (spot == null) continue;
            GameObject prefab = spawnMode == SpawnMode.SinglePrefab ? spawnedObjectPrefab : LootData.GetRandomItem(spawnPool);
            if (prefab == null) continue;
            GameObject go = PhotonNetwork.InstantiateItemRoom(prefab.name, spot.position, spot.rotation);
            if (go == null) continue;
            PhotonView view = go.GetComponent<PhotonView>();
            if (spawnKinematic) view.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, spot.position, spot.rotation);
            spawned.Add(view);
        }
        return spawned;
    }
}

// A bush whose berries hang still on it until picked.
public class BerryBush : Spawner
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override List<PhotonView> SpawnItems(List<Transform> spots)
    {
        spawnKinematic = true;
        return base.SpawnItems(spots);
    }

    // Host: a bush at position with berries of one kind on a ring of spots.
    public static BerryBush Create(Vector3 position, Item berry, SpawnPool pool, int spots = 4, Transform parent = null)
    {
        var go = new GameObject("BerryBush");
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        BerryBush bush = go.AddComponent<BerryBush>();
        bush.spawnMode = SpawnMode.SinglePrefab;
        bush.spawnPool = pool;
        bush.spawnedObjectPrefab = berry != null ? berry.gameObject : null;
        for (int i = 0; i < spots; i++)
        {
            float angle = 2f * Mathf.PI * i / Mathf.Max(1, spots);
            var spot = new GameObject("Spot" + i);
            spot.transform.SetParent(go.transform, false);
            spot.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.4f, 0.8f, Mathf.Sin(angle) * 0.4f);
            bush.spawnSpots.Add(spot.transform);
        }
        return bush;
    }
}

// A suitcase that spawns loot from its pool when opened.
public class Luggage : Spawner
{
    public static List<Luggage> ALL_LUGGAGE = new List<Luggage>();

    public bool opened;

    private void Awake()
    {
        spawnOnStart = false;
        ALL_LUGGAGE.Add(this);
    }

    private void OnDestroy() => ALL_LUGGAGE.Remove(this);

    public void Open()
    {
        if (opened) return;
        opened = true;
        if (PhotonNetwork.IsMasterClient) TrySpawnItems();
    }

    // Host: a closed suitcase at position with one spot on top.
    public static Luggage Create(Vector3 position, SpawnPool pool = SpawnPool.Luggage)
    {
        var go = new GameObject("Luggage");
        go.transform.position = position;
        Luggage luggage = go.AddComponent<Luggage>();
        luggage.spawnPool = pool;
        var spot = new GameObject("Spot");
        spot.transform.SetParent(go.transform, false);
        spot.transform.localPosition = new Vector3(0f, 0.4f, 0f);
        luggage.spawnSpots.Add(spot.transform);
        return luggage;
    }
}
