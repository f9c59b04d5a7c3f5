/*
 * Works out where a carrier basket sits on a character's back. TryGet builds a frame from the
 * hip-to-chest direction and the offset from head to backpack visuals, then places the basket's
 * bottom and top either just behind the back or behind a worn frame or rucksack. For those packs
 * the basket is pushed past the pack's meshes: PackParts collects their bounds once per visuals
 * object into a static cache, and PackDepth projects their corners onto the back direction. The
 * resulting seat drives both the basket placement and the rear camera.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using Zorro.Core;
using GuineaPigsAndTreats.Models;
using GuineaPigsAndTreats.Pigs;

namespace GuineaPigsAndTreats.Riding;

/// <summary>
/// Up and Back are unit vectors and Side is at right angles to both; Top sits BasketHeight times
/// the size factor above BasketBottom.
/// </summary>
internal readonly struct BackpackSeat
{
    public readonly Vector3 Top;
    public readonly Vector3 Up;
    public readonly Vector3 Back;
    public readonly Vector3 Side;
    public readonly Vector3 BasketBottom;
    public readonly bool OnPack;
    public const float BasketHeight = 0.24f;
    private const float DefaultPackDepth = 0.16f;
    private const float BasketHalfDepth = 0.14f;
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
        // Fails with a default seat when the character, its refs or any of hip, chest and head is
        // missing.
        seat = default;
        if (owner == null || owner.refs == null)
            return false;
        Bodypart hip = owner.GetBodypart(BodypartType.Hip);
        Bodypart chest = owner.GetBodypart(BodypartType.Chest);
        Bodypart head = owner.GetBodypart(BodypartType.Head);
        if (hip == null || chest == null || head == null)
            return false;

        Vector3 headPos = head.transform.position;
        Vector3 up = (chest.transform.position - hip.transform.position).normalized;
        // If hip and chest coincide the normalized vector is zero, so world up is used.
        if (up.sqrMagnitude < 0.5f) up = Vector3.up;
        CharacterBackpackHandler handler = owner.refs.backpackHandler;
        BackpackOnBackVisuals visuals = handler != null ? handler.backpackVisuals : null;
        // Without backpack visuals the anchor is 0.3 behind the head along the flat look
        // direction.
        Vector3 packPos = visuals != null ? visuals.transform.position : headPos - owner.data.lookDirection_Flat * 0.3f;
        Vector3 back = packPos - headPos;
        // Removing the component along up keeps back at right angles to the torso, so the pack's
        // height doesn't tilt it.
        back -= up * Vector3.Dot(back, up);
        if (back.sqrMagnitude < 0.0001f)
            back = -owner.data.lookDirection_Flat;
        back.Normalize();
        Vector3 side = Vector3.Cross(up, back).normalized;

        BackpackSlot.BackpackType heldBackpack = owner.player != null && owner.player.backpackSlot != null
            ? owner.player.backpackSlot.backpackType
            : BackpackSlot.BackpackType.None;
        // Only these three pack types get the behind-the-pack placement; any other backpack, or
        // none, uses the plain one.
        bool onPack = heldBackpack is BackpackSlot.BackpackType.Frame
            or BackpackSlot.BackpackType.Rucksack
            or BackpackSlot.BackpackType.SpottedRucksack;
        Vector3 basketBottom;
        if (onPack && handler != null)
        {
            // On these packs the basket sits behind the pack itself, measured from its meshes.
            float packDepth = PackDepth(handler.activeBackpackVisuals, packPos, back);
            // With size factor 1 and the default depth 0.16 the bottom is 0.28 behind the anchor
            // and 0.18 below it.
            basketBottom = packPos + back * (packDepth + 0.12f * sizeFactor) - up * (0.18f * sizeFactor);
        }
        else
        {
            // Plain placement: 0.12 below and 0.06 behind the anchor, scaled by size.
            basketBottom = packPos - up * (0.12f * sizeFactor) + back * (0.06f * sizeFactor);
        }
        Vector3 top = basketBottom + up * (BasketHeight * sizeFactor);
        seat = new BackpackSeat(top, up, back, side, basketBottom, onPack);
        return true;
    }

    /// <summary>
    /// Keyed by the visuals' instance ID and never cleared, so each visuals object is measured once
    /// and later changes to its meshes are not picked up.
    /// </summary>
    private static readonly Dictionary<int, List<(Transform owner, Bounds bounds)>> s_packParts = new();

    // How far the worn backpack reaches behind the anchor, measured from its meshes so the basket
    // clears it; without measurable meshes a fixed depth is used.
    private static float PackDepth(BackpackOnBackVisuals visuals, Vector3 anchor, Vector3 back)
    {
        var parts = PackParts(visuals, anchor, back);
        if (parts == null)
            return DefaultPackDepth;
        float depth = 0f;
        foreach ((Transform owner, Bounds bounds) in parts)
        {
            if (owner == null)
                continue;
            // All eight corners of each local box go to world space; the farthest one behind the
            // anchor sets the depth.
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = owner.TransformPoint(new Vector3(
                    (c & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (c & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (c & 4) == 0 ? bounds.min.z : bounds.max.z));
                depth = Mathf.Max(depth, Vector3.Dot(corner - anchor, back));
            }
        }
        // The depth is taken at 90% and clamped to 0.08..0.42, so a corner 0.3 behind gives 0.27;
        // if nothing reaches behind the anchor the default applies.
        return depth > 0f ? Mathf.Clamp(depth * 0.9f, 0.08f, 0.42f) : DefaultPackDepth;
    }

    // The shown meshes of the worn backpack with their local bounds, cached per visuals object.
    // Meshes that are too large or too far from the pack are skipped, and the result is logged.
    private static List<(Transform owner, Bounds bounds)> PackParts(BackpackOnBackVisuals visuals, Vector3 anchor, Vector3 back)
    {
        if (visuals == null || visuals.view == null)
            return null;
        int id = visuals.GetInstanceID();
        if (s_packParts.TryGetValue(id, out List<(Transform, Bounds)> cached))
        {
            // A pack without usable meshes is cached as empty so the caller falls back.
            return cached.Count > 0 ? cached : null;
        }
        cached = new List<(Transform, Bounds)>();
        Transform view = visuals.view.transform;
        Vector3 at = visuals.transform.position;
        const float MaxSpan = 3f;
        const float MaxReach = 0.8f;
        var report = new StringBuilder();
        foreach (Renderer renderer in view.GetComponentsInChildren<Renderer>(true))
        {
            Transform owner;
            Bounds bounds;
            if (!renderer.enabled)
                continue;
            if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
            {
                // Skinned bounds are local to the root bone when there is one.
                owner = skinned.rootBone != null ? skinned.rootBone : skinned.transform;
                bounds = skinned.localBounds;
            }
            else if (renderer is MeshRenderer && renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null)
            {
                owner = renderer.transform;
                bounds = filter.sharedMesh.bounds;
            }
            else
            {
                continue;
            }
            // Enabled renderers under an inactive object are left out.
            if (!ShownUnder(renderer.transform, view))
                continue;
            // span is the box's world size and from its centre's distance to the visuals; reach
            // only goes into the report.
            Vector3 span = Vector3.Scale(bounds.size, owner.lossyScale);
            float from = Vector3.Distance(owner.TransformPoint(bounds.center), at);
            float reach = float.MinValue;
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = owner.TransformPoint(new Vector3(
                    (c & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (c & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (c & 4) == 0 ? bounds.min.z : bounds.max.z));
                reach = Mathf.Max(reach, Vector3.Dot(corner - anchor, back));
            }
            string what = $"{renderer.name} ({renderer.GetType().Name}, {span.x:0.00}x{span.y:0.00}x{span.z:0.00} m, " +
                $"{from:0.00} m from the anchor, {reach:0.00} m behind it)";
            // Boxes over 3 m across or centred more than 0.8 m away are treated as not belonging
            // to the pack.
            if (span.magnitude > MaxSpan || from > MaxReach)
            {
                report.Append($" [skipped {what}]");
                continue;
            }
            cached.Add((owner, bounds));
            report.Append($" {what}");
        }
        // Cached before logging, so the report is written once per visuals object.
        s_packParts[id] = cached;
        string who = visuals.character != null ? visuals.character.characterName : "?";
        Plugin.Log.LogInfo($"Carrier basket: {who}'s {visuals.backpackType} measured from {cached.Count} meshes:{report}");
        return cached.Count > 0 ? cached : null;
    }

    // Whether a renderer is shown: none of its objects up to the root is switched off.
    private static bool ShownUnder(Transform transform, Transform root)
    {
        // Stops before root, so the root's own state isn't checked; if root is not an ancestor the
        // walk runs to the scene root.
        for (Transform node = transform; node != null && node != root; node = node.parent)
        {
            if (!node.gameObject.activeSelf)
                return false;
        }
        return true;
    }
}
