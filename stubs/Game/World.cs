// Stand-in for the game's Campfire (lit or not; cooks what is held over it) and MapHandler (the map's segments,
// each with its campfire); the game cannot be had here.
using System.Collections.Generic;
using UnityEngine;

public class Campfire : MonoBehaviour
{
    public enum FireState
    {
        Off,
        Lit,
        Spent,
    }

    public static List<Campfire> ALL_CAMPFIRES = new List<Campfire>();

    // Held items within this distance of a lit fire cook.
    public const float CookRange = 2f;

    public FireState state = FireState.Off;

    public bool Lit => state == FireState.Lit;

    private void Awake() => ALL_CAMPFIRES.Add(this);

    private void OnDestroy() => ALL_CAMPFIRES.Remove(this);

    public void Light() => state = FireState.Lit;

    public void Extinguish() => state = FireState.Spent;

    private void Update()
    {
        if (!Lit) return;
        foreach (Item item in Item.ALL_ITEMS)
        {
            if (item == null || item.itemState != ItemState.Held || item.cooking == null) continue;
            if ((item.transform.position - transform.position).sqrMagnitude > CookRange * CookRange) continue;
            item.cooking.AddHeat(Time.deltaTime);
        }
    }

    // Host: a campfire at position.
    public static Campfire Create(Vector3 position, bool lit = true, Transform parent = null)
    {
        var go = new GameObject("Campfire");
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        Campfire fire = go.AddComponent<Campfire>();
        if (lit) fire.Light();
        return fire;
    }
}

public class MapHandler : MonoBehaviour
{
    public static MapHandler Instance;

    [System.Serializable]
    public class MapSegment
    {
        public GameObject segmentParent;
        public GameObject segmentCampfire;
    }

    public MapSegment[] segments = new MapSegment[0];

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // Host: an empty map handler; segments are added in order.
    public static MapHandler Create()
    {
        var go = new GameObject("MapHandler");
        MapHandler handler = go.AddComponent<MapHandler>();
        Instance = handler;
        return handler;
    }

    // Host: a new segment (an empty parent at position) with a lit campfire in it.
    public MapSegment AddSegment(Vector3 position)
    {
        var parent = new GameObject("Segment" + segments.Length);
        parent.transform.position = position;
        Campfire fire = Campfire.Create(position, true, parent.transform);
        var segment = new MapSegment { segmentParent = parent, segmentCampfire = fire.gameObject };
        var list = new List<MapSegment>(segments) { segment };
        segments = list.ToArray();
        return segment;
    }
}
