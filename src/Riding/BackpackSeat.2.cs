using System.Collections.Generic;
using UnityEngine;

namespace GuineaPigsAndTreats.Riding;

/// <summary>
/// Where a guinea pig rides: on the owner's back, against the backpack if she is wearing one or
/// against her back if she is not.
/// </summary>
internal readonly struct BackpackSeat
{
    /// <summary>
    /// Top edge of the basket, in units of the pig's size factor.
    /// </summary>
    public const float BasketHeight = 0.24f;

    public readonly Vector3 Top;
    public readonly Vector3 Up;
    public readonly Vector3 Back;
    public readonly Vector3 Side;
    public readonly Vector3 BasketBottom;

    /// <summary>True when the seat is on a worn pack; false when it is against her back.</summary>
    public readonly bool OnPack;

    private BackpackSeat(Vector3 top, Vector3 up, Vector3 back, Vector3 side, Vector3 basketBottom, bool onPack)
    {
        Top = top;
        Up = up;
        Back = back;
        Side = side;
        BasketBottom = basketBottom;
        OnPack = onPack;
    }

    public static bool TryGet(Character owner, float sizeFactor, out BackpackSeat seat)
    {
        seat = default;
        if (owner == null || owner.refs == null)
            return false;

        Bodypart hips = owner.GetBodypart(BodypartType.Hip);
        Bodypart neck = owner.GetBodypart(BodypartType.Neck);
        Bodypart head = owner.GetBodypart(BodypartType.Head);
        if (hips == null || neck == null || head == null)
            return false;

        Vector3 chest = head.transform.position;

        // "Up" runs from the hips to the neck, so it follows however she is leaning.
        Vector3 up = (neck.transform.position - hips.transform.position).normalized;
        // A zero vector, when hips and neck overlap, normalizes to zero, and world up is used
        // instead.
        if (up.sqrMagnitude < 0.5f)
            up = Vector3.up;

        CharacterBackpackHandler handler = owner.refs.backpackHandler;
        BackpackOnBackVisuals visuals = handler != null ? handler.backpackVisuals : null;
        // Without pack visuals the anchor is put 0.3 in front of or behind the chest along the
        // flat look direction.
        Vector3 anchor = visuals != null
            ? visuals.transform.position
            : chest - owner.data.lookDirection_Flat * 0.3f;

        Vector3 back = anchor - chest;
        // The up component is removed so that back stays perpendicular to up and side is a unit
        // vector.
        back -= up * Vector3.Dot(back, up);
        // Used when the anchor lies on the up line through the chest.
        if (back.sqrMagnitude < 0.0001f)
            back = -owner.data.lookDirection_Flat;
        back.Normalize();

        Vector3 side = Vector3.Cross(up, back);
        side = side.normalized;

        BackpackSlot.BackpackType type = owner.player != null && owner.player.backpackSlot != null
            ? owner.player.backpackSlot.backpackType
            : BackpackSlot.BackpackType.None;
        bool onPack;
        if (type is BackpackSlot.BackpackType.Supply or BackpackSlot.BackpackType.Scout or BackpackSlot.BackpackType.Expedition)
        {
            onPack = true;
        }
        else
        {
            onPack = false;
        }

        Vector3 bottom;
        if (onPack && handler != null)
        {
            // Seat on the pack: out past its deepest part along the back direction, then
            // down along the up direction.
            float depth = PackDepth(handler.activeBackpackVisuals, anchor, back);
            // For example, with size factor 1 and a pack depth of 0.26, the bottom sits 0.28 out
            // along back and 0.18 below the anchor.
            bottom = anchor + back * (depth + 0.02f * sizeFactor) - up * (0.18f * sizeFactor);
        }
        else
        {
            // No pack: sit against the back, a little below and behind the anchor.
            bottom = anchor - up * (0.12f * sizeFactor) + back * (0.06f * sizeFactor);
        }

        // The top is always exactly BasketHeight × sizeFactor above the bottom along up.
        Vector3 top = bottom + up * (BasketHeight * sizeFactor);
        seat = new BackpackSeat(top, up, back, side, bottom, onPack);
        return true;
    }

    private static readonly Dictionary<int, float> s_packDepth = new();

    private const float DefaultPackDepth = 0.26f;

    /// <summary>
    /// How far the pack's model reaches behind the anchor along the back direction, measured from
    /// the bounds of its renderers and cached per pack. Falls back to a default while there is no
    /// visible model to measure.
    /// </summary>
    private static float PackDepth(BackpackOnBackVisuals visuals, Vector3 anchor, Vector3 back)
    {
        if (visuals == null)
            return DefaultPackDepth;

        // The cache is keyed by the instance id and never cleared; the first measurement made
        // while the pack is visible stays for good.
        int id = visuals.GetInstanceID();
        if (s_packDepth.TryGetValue(id, out float cached))
            return cached;

        // The default is returned without being cached, so the pack is measured again once it is
        // visible.
        if (visuals.view == null || !visuals.view.activeInHierarchy)
            return DefaultPackDepth;

        float depth = 0f;
        bool any = false;
        foreach (Renderer renderer in visuals.view.GetComponentsInChildren<Renderer>())
        {
            Bounds b = renderer.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
                depth = Mathf.Max(depth, Vector3.Dot(corner - anchor, back));
                any = true;
            }
        }

        // The corners of the bounds overstate the depth, so it is scaled down and clamped.
        float measured = any ? Mathf.Clamp(depth * 0.85f, 0.08f, 0.6f) : DefaultPackDepth;
        s_packDepth[id] = measured;
        return measured;
    }
}
