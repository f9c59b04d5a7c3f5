// Stand-in for the game's ItemDatabase (a Zorro.Core database asset of every item prefab, looked up by id);
// the game cannot be had here. The host fills it (CreateDefault, AddNewItem); prefabs are inactive objects.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class ItemDatabase : ObjectDatabaseAsset<ItemDatabase, Item>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = null;
        ItemDatabase db = Instance;
        return db != null && db.itemLookup.TryGetValue(itemID, out item) && item != null;
    }

    // Adds a prefab; an id of 0 or one already taken by another item gets the next free id.
    public void Add(Item item)
    {
        if (item.itemID == 0 || (itemLookup.TryGetValue(item.itemID, out Item taken) && taken != item))
        {
            item.itemID = NextFreeId();
        }
        if (!Objects.Contains(item)) Objects.Add(item);
        itemLookup[item.itemID] = item;
    }

    public ushort NextFreeId()
    {
        ushort id = 1;
        while (itemLookup.ContainsKey(id)) id++;
        return id;
    }

    public Item Find(string prefabName)
    {
        foreach (Item item in Objects)
        {
            if (item != null && item.name == prefabName) return item;
        }
        return null;
    }

    // Host: a new database holding the two items the plug-in copies, made the game's instance.
    public static ItemDatabase CreateDefault()
    {
        var db = CreateInstance<ItemDatabase>();
        db.name = "ItemDatabase";
        Instance = db;
        db.AddNewItem("Apple Berry Red", Item.ItemTags.Consumable, hunger: 0.1f, pools: SpawnPool.LowerTrunk | SpawnPool.UpperTrunk);
        db.AddNewItem("ScoutCookies", Item.ItemTags.Consumable | Item.ItemTags.Packaged, hunger: 0.15f, uses: 3,
            rarity: Rarity.Uncommon, pools: SpawnPool.Luggage);
        return db;
    }

    // Host: builds an item prefab (inactive) and adds it. Food (hunger > 0) is eaten on a finished cast:
    // single-use food is consumed and fills on consuming, multi-use food fills and loses a use per bite.
    public Item AddNewItem(string prefabName, Item.ItemTags tags = Item.ItemTags.Consumable, float hunger = 0.1f,
        int uses = -1, Rarity rarity = Rarity.Common, SpawnPool pools = SpawnPool.None)
    {
        var go = new GameObject(prefabName);
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);
        go.AddComponent<PhotonView>();
        Item item = go.AddComponent<Item>();
        item.itemTags = tags;
        item.totalUses = uses;
        item.UIData.itemName = prefabName;
        item.rig = go.AddComponent<Rigidbody>();
        item.rig.mass = item.mass;
        item.cooking = go.AddComponent<ItemCooking>();
        LootData loot = go.AddComponent<LootData>();
        loot.spawnLocations = pools;
        loot.Rarity = rarity;

        var model = new GameObject("Model");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = GameMeshes.Box(new Vector3(0.1f, 0.1f, 0.1f), prefabName + " model");
        item.mainRenderer = model.AddComponent<MeshRenderer>();
        model.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.1f);
        foreach ((string hand, float x) in new[] { ("Hand_R", 0.06f), ("Hand_L", -0.06f) })
        {
            var h = new GameObject(hand);
            h.transform.SetParent(go.transform, false);
            h.transform.localPosition = new Vector3(x, 0f, 0f);
        }

        if (hunger > 0f)
        {
            go.AddComponent<Action_PlayAnimation>().OnPressed = true;
            Action_RestoreHunger eat = go.AddComponent<Action_RestoreHunger>();
            eat.restorationAmount = hunger;
            if (uses > 0)
            {
                eat.OnCastFinished = true;
                go.AddComponent<Action_ReduceUses>().OnCastFinished = true;
            }
            else
            {
                eat.OnConsumed = true;
                go.AddComponent<Action_Consume>().OnCastFinished = true;
            }
        }
        Add(item);
        return item;
    }

    // Host: puts a live copy of a prefab into the world, lying on the ground.
    public static Item Spawn(string prefabName, Vector3 position)
    {
        Item prefab = Instance != null ? Instance.Find(prefabName) : null;
        if (prefab == null) return null;
        GameObject go = PhotonNetwork.InstantiateItemRoom(prefab.name, position, Quaternion.identity);
        return go != null ? go.GetComponent<Item>() : null;
    }
}
