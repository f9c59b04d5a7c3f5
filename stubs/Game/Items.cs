// Stand-in for the game's items: Item (with ItemUIData, ItemTags), ItemState and the per-instance item data
// (ItemInstanceData, DataEntryKey, DataEntryValue, OptionableIntItemData); the game cannot be had here.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum ItemState
{
    Ground,
    Held,
}

public enum DataEntryKey
{
    ItemUses,
}

public abstract class DataEntryValue
{
    public bool HasData;
}

public class OptionableIntItemData : DataEntryValue
{
    public int Value;
}

// The values one item instance carries (uses left ...), kept apart from the prefab.
public class ItemInstanceData
{
    public readonly Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public T GetOrCreate<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (data.TryGetValue(key, out DataEntryValue value) && value is T typed)
        {
            return typed;
        }
        var created = new T();
        data[key] = created;
        return created;
    }
}

public class Item : MonoBehaviourPun
{
    // Every live item in the scene (prefabs are inactive and never join).
    public static List<Item> ALL_ITEMS = new List<Item>();

    [Flags]
    public enum ItemTags
    {
        Consumable = 1 << 0,
        Mushroom = 1 << 1,
        Packaged = 1 << 2,
    }

    [Serializable]
    public class ItemUIData
    {
        public string itemName = "";
        public Texture2D icon;
        public Texture2D altIcon;
        public bool hasAltIcon;
        public bool hasColorBlindIcon;
        public Vector3 iconPositionOffset;
        public Vector3 iconRotationOffset;
        public float iconScaleOffset = 1f;
        public string mainInteractPrompt = "";
        public string secondaryInteractPrompt = "";
    }

    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemTags itemTags;
    // Zero or less: a single-use item.
    public int totalUses = -1;
    public float mass = 0.1f;
    // Where the item sits in the holder's view, relative to the head.
    public Vector3 defaultPos = new Vector3(0.25f, -0.25f, 0.55f);
    public float usingTimePrimary = 1.2f;
    public Renderer mainRenderer;
    public Renderer[] addtlRenderers = Array.Empty<Renderer>();

    public ItemState itemState = ItemState.Ground;
    public Character holderCharacter;
    public Rigidbody rig;
    public ItemCooking cooking;
    public bool isUsingPrimary;
    public bool isUsingSecondary;
    public float castProgress;
    // Each copy starts with data of its own, not the prefab's.
    [NonSerialized] public ItemInstanceData data = new ItemInstanceData();

    protected virtual void Awake()
    {
        if (rig == null) rig = GetComponent<Rigidbody>();
        if (cooking == null) cooking = GetComponent<ItemCooking>();
        if (totalUses > 0)
        {
            OptionableIntItemData uses = GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            uses.HasData = true;
            uses.Value = totalUses;
        }
        ALL_ITEMS.Add(this);
    }

    protected virtual void OnDestroy()
    {
        ALL_ITEMS.Remove(this);
        if (holderCharacter != null && holderCharacter.data != null && holderCharacter.data.currentItem == this)
        {
            holderCharacter.data.currentItem = null;
        }
    }

    protected virtual void Update()
    {
        if (itemState != ItemState.Held || holderCharacter == null)
        {
            return;
        }
        // Held in front of the holder's head.
        Transform anchor = holderCharacter.HoldAnchor;
        transform.SetPositionAndRotation(anchor.TransformPoint(defaultPos), anchor.rotation);

        bool blocked = GUIManager.instance != null && GUIManager.instance.windowBlockingInput;
        if (!holderCharacter.IsLocal || blocked || CharacterInput.action_usePrimary == null)
        {
            return;
        }
        // Holding the primary use button eats (casts) the item; letting go early cancels.
        if (CharacterInput.action_usePrimary.IsPressed())
        {
            if (!isUsingPrimary) StartUsePrimary();
            castProgress += Time.deltaTime / Mathf.Max(0.01f, usingTimePrimary);
            if (castProgress >= 1f) FinishCastPrimary();
        }
        else if (isUsingPrimary)
        {
            CancelUsePrimary();
        }
    }

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new() => data.GetOrCreate<T>(key);

    public string GetItemName(ItemInstanceData instanceData = null)
    {
        string key = LocalizedText.GetNameIndex(UIData.itemName);
        return LocalizedText.TryGetText(key, out string text) ? text : UIData.itemName;
    }

    [PunRPC]
    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        if (rig != null) rig.isKinematic = value;
        transform.SetPositionAndRotation(position, rotation);
    }

    public void StartUsePrimary()
    {
        isUsingPrimary = true;
        castProgress = 0f;
        RunActions(a => a.OnPressed);
    }

    public void FinishCastPrimary()
    {
        isUsingPrimary = false;
        castProgress = 0f;
        RunActions(a => a.OnCastFinished);
    }

    public void CancelUsePrimary()
    {
        isUsingPrimary = false;
        castProgress = 0f;
        RunActions(a => a.OnCancelled);
    }

    // Eats the item up: its consume actions run (unless told not to) and it leaves the world at the end of the frame,
    // keeping its holder until then for the actions that run after this one.
    public void Consume(bool runActions = true)
    {
        if (runActions) RunActions(a => a.OnConsumed);
        if (holderCharacter != null && holderCharacter.data.currentItem == this)
        {
            holderCharacter.data.currentItem = null;
        }
        if (photonView != null && photonView.ViewID != 0)
        {
            PhotonNetwork.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    // Runs the enabled actions whose trigger is set.
    public void RunActions(Func<ItemAction, bool> trigger)
    {
        foreach (ItemAction action in GetComponents<ItemAction>())
        {
            if (action != null && action.enabled && trigger(action))
            {
                action.RunAction();
            }
        }
    }
}
