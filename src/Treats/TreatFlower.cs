using UnityEngine;

namespace GuineaPigsAndTreats.Treats;

/// <summary>
/// Shows a vegetable item's flower only while it still lies where it spawned, and hides it
/// once it's been picked up.
/// </summary>
internal sealed class TreatFlower : MonoBehaviour
{
    private Item _item;
    private GameObject? _flower;
    private float _next;

    private void Start()
    {
        _item = GetComponent<Item>();
        _flower = transform.Find("Flower")?.gameObject;
        Refresh();
    }

    private void Update()
    {
        if (Time.time < _next) return;
        // Checked four times a second rather than every frame.
        _next = Time.time + 0.25f;
        Refresh();
    }

    private void Refresh()
    {
        if (_flower == null) return;
        // Only while it's on the ground with a kinematic rig, as it lies where it spawned.
        bool whereSpawned = _item.itemState == ItemState.Ground
                      && _item.rig != null && _item.rig.isKinematic;
        // Toggled only on a change, so an unchanged state does not call SetActive.
        if (_flower.activeSelf != whereSpawned) _flower.SetActive(whereSpawned);
    }
}
