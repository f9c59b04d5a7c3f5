// Stand-in for the game's mod library PEAKLib (PEAKLib.Core: ModDefinition, NetworkPrefabManager; PEAKLib.Items: ItemContent;
// PEAKLib.Items.ItemAcceptor: IItemAcceptor and the hook that hands a held item to one); the library cannot be had here.
using System;
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PEAKLib.Core
{
    public class ModDefinition
    {
        private static readonly Dictionary<string, ModDefinition> s_mods = new Dictionary<string, ModDefinition>();

        private ModDefinition(string id, string name, Version version)
        {
            Id = id;
            Name = name;
            Version = version;
        }

        public string Id { get; }

        public string Name { get; }

        public Version Version { get; }

        public static ModDefinition GetOrCreate(BepInPlugin metadata) => GetOrCreate(metadata.GUID, metadata.Name, metadata.Version);

        private static ModDefinition GetOrCreate(string id, string name, Version version)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("A mod needs an id", nameof(id));
            }
            if (!s_mods.TryGetValue(id, out ModDefinition mod))
            {
                s_mods[id] = mod = new ModDefinition(id, name, version);
            }
            return mod;
        }

        public override string ToString() => Id;
    }

    public static class NetworkPrefabManager
    {
        // Renames the prefab to "<mod id>:<name>" and makes PhotonNetwork.Instantiate find it by that name.
        public static void RegisterNetworkPrefab(ModDefinition mod, GameObject prefab)
        {
            if (mod == null) throw new ArgumentNullException(nameof(mod));
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (PhotonNetwork.PrefabPool is not DefaultPool pool)
            {
                throw new InvalidOperationException("PhotonNetwork.PrefabPool is not a DefaultPool; cannot register " + prefab.name);
            }
            string prefix = mod.Id + ":";
            if (!prefab.name.StartsWith(prefix, StringComparison.Ordinal))
            {
                prefab.name = prefix + prefab.name;
            }
            pool.ResourceCache[prefab.name] = prefab;
        }
    }
}

namespace PEAKLib.Items
{
    using PEAKLib.Core;

    public class ItemContent
    {
        public ItemContent(Item item)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
        }

        public Item Item { get; }

        // Gives the item an id no other item has and puts it into the game's item database at once
        // (PhotonNetwork.InstantiateItemRoom then finds it by its name).
        public void Register(ModDefinition mod)
        {
            if (mod == null) throw new ArgumentNullException(nameof(mod));
            ItemDatabase database = SingletonAsset<ItemDatabase>.Instance
                ?? throw new InvalidOperationException("The game's item database is not loaded; cannot register " + Item.name);
            if (database.itemLookup.TryGetValue(Item.itemID, out Item registered) && registered == Item)
            {
                return;
            }
            ushort id = 1;
            while (database.itemLookup.ContainsKey(id))
            {
                id = checked((ushort)(id + 1));
            }
            Item.itemID = id;
            if (!database.Objects.Contains(Item))
            {
                database.Objects.Add(Item);
            }
            database.itemLookup[id] = Item;
        }
    }
}

namespace PEAKLib.Items.ItemAcceptor
{
    // Something a held item can be used on (here: fed to).
    public interface IItemAcceptor
    {
        bool AllowInteraction();

        void AcceptItem(Item item, Character interactor);

        // Takes one use off the item; an item without uses, or on its last use, is used up (without its own eating effects).
        static void ConsumeOneUse(Item item)
        {
            OptionableIntItemData uses = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            if (uses.HasData || item.totalUses > 0)
            {
                if (!uses.HasData)
                {
                    uses.HasData = true;
                    uses.Value = Math.Max(1, item.totalUses);
                }
                uses.Value--;
                if (uses.Value > 0)
                {
                    return;
                }
            }
            item.Consume(false);
        }
    }

    // The hook: the game's "use held item" on a target calls TryAccept (the tests may call it too).
    public static class ItemAcceptorHooks
    {
        // The enabled acceptor on the target or its parents, or null.
        public static IItemAcceptor FindAcceptor(GameObject target)
        {
            for (Transform t = target != null ? target.transform : null; t != null; t = t.parent)
            {
                foreach (MonoBehaviour behaviour in t.GetComponents<MonoBehaviour>())
                {
                    if (behaviour is IItemAcceptor acceptor && behaviour != null && behaviour.enabled)
                    {
                        return acceptor;
                    }
                }
            }
            return null;
        }

        // Hands the held item to the acceptor on target if it allows it; true when it was accepted.
        public static bool TryAccept(Item held, GameObject target, Character by)
        {
            if (held == null || by == null)
            {
                return false;
            }
            IItemAcceptor acceptor = FindAcceptor(target);
            if (acceptor == null || !acceptor.AllowInteraction())
            {
                return false;
            }
            acceptor.AcceptItem(held, by);
            return true;
        }
    }
}
