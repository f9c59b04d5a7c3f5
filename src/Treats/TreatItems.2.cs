/*
 * Turns one of the game's berries into several treat items. Register finds the source berry, then
 * for each TreatDefinition clones it into an inactive template: it swaps the model, collider and
 * hand anchors, the UI, the loot data, the cooking and the actions. It registers each clone
 * through PEAKLib and keeps it only if it got its own item id. TryGet and IsTreat match items by
 * id against the kept list, so they find nothing until Register has run. CookingPatch then
 * rewrites an item's numbers whenever the game updates its cooked state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GuineaPigsAndTreats.Models;
using GuineaPigsAndTreats.Net;
using HarmonyLib;
using PEAKLib.Items;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace GuineaPigsAndTreats.Treats;

/// <summary>
/// The berry variants the guinea pigs like to eat. Each one is a copy of the game's berry (so it
/// grabs, holds, drops and sounds like every other item) with its own model, icon, names and food
/// values. The model and the icon come from its folder in /treats.
/// </summary>
internal static class TreatItems
{
    /// <summary>
    /// Matched against Item.name by FindItem, so this is the source prefab's name, not a display
    /// name.
    /// </summary>
    private const string SourceItem = "Apple Berry Red";

    /// <summary>
    /// Furthest a hand anchor is pushed out from the item's origin.
    /// </summary>
    private const float MaxHandReach = 0.12f;

    /// <summary>
    /// Set before the null check, so it holds null when the source berry is missing.
    /// </summary>
    private static Item s_source;
    private static PhysicsMaterial s_physicsMaterial;
    /// <summary>
    /// Holds only variants that passed the item-id check in Register. TryGet scans it in order.
    /// </summary>
    private static readonly List<(TreatDefinition Def, Item Item)> s_registered = [];

    public static void Register()
    {
        ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
        if (database == null)
        {
            Plugin.Log.LogError("Treats: the game's item database is not available; treats are disabled.");
            return;
        }

        Item source = FindItem(database, SourceItem);
        s_source = source;
        if (source == null)
        {
            Plugin.Log.LogError($"Treats: '{SourceItem}' not found in the item database; treats are disabled.");
            return;
        }

        LogSourceDetails(source);

        // Clones made under an inactive parent stay inactive in the hierarchy until CreateTemplate
        // deactivates them itself.
        GameObject holder = new("GuineaPigs treat templates");
        holder.SetActive(false);
        try
        {
            foreach (TreatDefinition def in TreatDefinition.All)
            {
                // Each variant has its own try, so one missing model or failed registration skips
                // that variant and the rest still load.
                try
                {
                    Item item = CreateTemplate(def, source, holder.transform);

                    ItemContent content = new(item);
                    content.Register(Plugin.Mod);

                    // A variant is kept only if its id differs from the berry's and the database
                    // maps that id back to this same item. A skipped variant is never added to
                    // s_registered, so TryGet never matches it.
                    if (item.itemID == source.itemID
                        || !database.itemLookup.TryGetValue(item.itemID, out Item registered)
                        || registered != item)
                    {
                        Plugin.Log.LogError($"Treats: {def.Folder} did not get its own item id; skipping it.");
                        continue;
                    }

                    s_registered.Add((def, item));
                    // Cooked level 0 is the raw numbers, and level 1 is cooked once.
                    TreatStats raw = def.Stats(0);
                    Plugin.Log.LogInfo($"Treats: registered {item.name} (id {item.itemID}); raw: hunger {raw.Hunger:0.###}, "
                        + $"stamina {raw.Stamina:0.###}, cooling {raw.Cooling:0.###}, poison {raw.PoisonOverTime:0.###}; "
                        + $"cooked hunger {def.Stats(1).Hunger:0.###}");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Treats: could not create {def.Folder}: {e}");
                }
            }
        }
        finally
        {
            // The templates were unparented in CreateTemplate, so destroying the holder leaves
            // them in place.
            Object.Destroy(holder);
        }

        LogSpawnOdds();

        // Patched only after registration, so the postfix can find treats through s_registered.
        Harmony.CreateAndPatchAll(typeof(CookingPatch), "GalteTo.GuineaPigsAndTreats");
    }

    /// <summary>
    /// Matches by itemID, so any spawned copy of a template matches as well. A destroyed template
    /// compares equal to null and is passed over. The item argument is dereferenced, so callers
    /// pass a non-null item.
    /// </summary>
    public static bool TryGet(Item item, out TreatDefinition def)
    {
        foreach ((TreatDefinition d, Item i) in s_registered)
        {
            if (i != null && i.itemID == item.itemID)
            {
                def = d;
                return true;
            }
        }

        def = null;
        return false;
    }

    public static bool IsTreat(Item item) => TryGet(item, out _);

    private static Item FindItem(ItemDatabase database, string prefabName)
    {
        // Returns the first item with that name, or null when there is none.
        return database.itemLookup.Values.FirstOrDefault(i => i != null && i.name == prefabName);
    }

    private static Item CreateTemplate(TreatDefinition def, Item source, Transform holder)
    {
        GameObject go = Object.Instantiate(source.gameObject, holder);
        go.SetActive(false);
        // Passing false keeps the clone's local transform when it leaves the holder.
        // DontDestroyOnLoad then keeps the template across scene loads.
        go.transform.SetParent(null, false);
        go.name = def.Folder;
        Object.DontDestroyOnLoad(go);

        Item item = go.GetComponent<Item>();

        // ReplaceVisuals runs first because it reads the berry's collider layer before removing
        // colliders. SetUpActions must come before ApplyStats, which writes onto the actions it
        // adds.
        ReplaceVisuals(go, def);
        SetUpUi(item, def);
        SetUpSpawning(go, def);
        SetUpCooking(go);
        SetUpActions(go);
        ApplyStats(go, def, 0);
        AddTranslations(def);

        return item;
    }

    /// <summary>
    /// Swaps the berry's mesh for the model from /treats. The LOD groups, mesh renderers, mesh
    /// filters and colliders of the berry are removed, and the model is scaled by the variant's
    /// model scale.
    /// </summary>
    private static void ReplaceVisuals(GameObject go, TreatDefinition def)
    {
        // Our collider goes on the layer of the berry's solid collider.
        Collider original = go.GetComponentsInChildren<Collider>(true).FirstOrDefault(c => !c.isTrigger);
        // Read before the colliders are destroyed below. It falls back to the root's layer when
        // the berry has no solid collider.
        int layer = original != null ? original.gameObject.layer : go.layer;

        // DestroyImmediate removes components at once, so the later searches and the leftover
        // count below no longer see them. Destroy would defer removal to the end of the frame.
        foreach (LODGroup lod in go.GetComponentsInChildren<LODGroup>(true))
            Object.DestroyImmediate(lod);

        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is MeshRenderer or SkinnedMeshRenderer)
                Object.DestroyImmediate(renderer);
        }

        foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>(true))
            Object.DestroyImmediate(filter);

        foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(collider);

        // The exception is caught per variant in Register, which logs it and skips that variant.
        MeshRenderer model = StaticModel.Create(go.transform, "Treat_" + def.Folder,
                                                Pigs.PigAssets.TreatFolder(def.Folder))
            ?? throw new FileNotFoundException("Missing model in " + Pigs.PigAssets.TreatFolder(def.Folder));

        model.gameObject.layer = layer;
        model.transform.localScale = Vector3.one * def.ModelScale;

        Bounds scaled;
        {
            // The collider goes on the model object, whose localScale already applies ModelScale,
            // so it gets unscaled mesh bounds. MoveHands works in root space and needs the scaled
            // copy.
            Bounds meshBounds = model.GetComponent<MeshFilter>().sharedMesh.bounds;
            scaled = new Bounds(meshBounds.center * def.ModelScale, meshBounds.size * def.ModelScale);
            AddCollider(model.gameObject, meshBounds, def.Folder);
        }
        MoveHands(go.transform, scaled);
        SetUpPhysics(go);

        // Counts mesh renderers other than the new model that survived the removal above.
        int left = go.GetComponentsInChildren<MeshRenderer>(true).Count(r => r != model);
        if (left > 0)
            Plugin.Log.LogWarning($"Treats: {left} of the berry's renderers could not be removed from {def.Folder}");

        Item item = go.GetComponent<Item>();
        item.mainRenderer = model;
        item.addtlRenderers = [];
    }

    /// <summary>
    /// A convex hull around the model's bounds.
    /// </summary>
    private static void AddCollider(GameObject target, Bounds bounds, string name)
    {
        // Created on first use and shared by every treat's collider.
        s_physicsMaterial ??= new PhysicsMaterial("GuineaPigs treat")
        {
            bounciness = 0f,
            bounceCombine = PhysicsMaterialCombine.Minimum,
            dynamicFriction = 0.9f,
            staticFriction = 1.0f,
            frictionCombine = PhysicsMaterialCombine.Maximum
        };

        MeshCollider collider = target.AddComponent<MeshCollider>();
        collider.sharedMesh = HullMesh(bounds, name);
        collider.convex = true;
        collider.sharedMaterial = s_physicsMaterial;
    }

    private static Mesh HullMesh(Bounds bounds, string name)
    {
        Vector3 center = bounds.center;
        Vector3 ext = bounds.extents;

        // The hull sits slightly inside the bounds.
        const float Fit = 0.97f;

        // Picks the largest extent, with ties going to x and then y. For extents (0.05, 0.1, 0.05)
        // the long axis is y (1), a1 is z (2) and a2 is x (0).
        int longAxis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
        int a1 = (longAxis + 1) % 3;
        int a2 = (longAxis + 2) % 3;

        // Maps unit coordinates along the long axis and the two cross axes onto the bounds, pulled
        // toward the center by Fit. For example, along = 1 lands at 0.97 of the long extent.
        Vector3 Point(float along, float cracked, float cross)
        {
            Vector3 offset = Vector3.zero;
            offset[longAxis] = along * ext[longAxis];
            offset[a1] = cracked * ext[a1];
            offset[a2] = cross * ext[a2];
            return center + offset * Fit;
        }

        // Rings of the cross-section along the long axis, between a pole at each end. An elongated
        // shape gets more rings with fewer sides each.
        bool mushroom = ext[longAxis] > (ext[a1] + ext[a2]) * 0.8f;
        (float Along, float Radius)[] ringDefs = mushroom
            ? [(-0.9f, 0.6f), (-0.55f, 0.97f), (0f, 1f), (0.55f, 0.97f), (0.9f, 0.6f)]
            : [(-0.7f, 0.71f), (-0.2f, 0.98f), (0.35f, 0.94f), (0.8f, 0.6f)];
        // For extents (0.05, 0.1, 0.05), 0.1 > 0.08, so the shape counts as elongated: 5 rings of
        // 6 give 32 vertices including both poles. Otherwise 4 rings of 7 give 30.
        int sides = mushroom ? 6 : 7;

        List<Vector3> vertices = [Point(-1f, 0f, 0f)];
        for (int r = 0; r < ringDefs.Length; r++)
        {
            (float along, float radius) = ringDefs[r];
            for (int s = 0; s < sides; s++)
            {
                // On the rounder shape each ring is rotated by along × 0.5 of a side step, so
                // neighbouring rings are staggered. At along -0.7 the shift is -0.35 of a step.
                float a = 2f * Mathf.PI * (s + (mushroom ? 0f : along * 0.5f)) / sides;
                vertices.Add(Point(along, Mathf.Cos(a) * radius, Mathf.Sin(a) * radius));
            }
        }

        vertices.Add(Point(1f, 0f, 0f));

        List<int> triangles = [];
        // The far pole was added last, so its index is Count - 1. That is 29 for the rounder
        // shape.
        int tip = vertices.Count - 1;

        for (int s = 0; s < sides; s++)
        {
            int next = (s + 1) % sides;
            // A fan from the near pole (index 0) to the first ring, which starts at index 1.
            triangles.AddRange((int[])[0, 1 + next, 1 + s]);

            for (int r = 0; r < ringDefs.Length - 1; r++)
            {
                int a = 1 + r * sides;
                int b = 1 + (r + 1) * sides;
                // Each side of each band between consecutive rings becomes a quad of two
                // triangles.
                triangles.AddRange((int[])[a + s, a + next, b + next, a + s, b + next, b + s]);
            }

            // First index of the last ring. On the rounder shape it is 1 + 3 × 7 = 22, fanned to
            // the tip at 29.
            int last = 1 + (ringDefs.Length - 1) * sides;
            triangles.AddRange((int[])[last + s, last + next, tip]);
        }

        Mesh mesh = new()
        {
            name = "Treat_" + name + "_hull"
        };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void SetUpPhysics(GameObject go)
    {
        // Keeps the berry's Rigidbody when it has one, and adds one otherwise.
        if (!go.TryGetComponent<Rigidbody>(out Rigidbody rb))
            rb = go.AddComponent<Rigidbody>();

        rb.angularDamping = 2.5f;
        rb.linearDamping = 0.15f;
    }

    /// <summary>
    /// Pushes the hand anchors out to the surface of the new model, but no further than
    /// MaxHandReach from the origin. Anchors already further out stay where they are.
    /// </summary>
    private static void MoveHands(Transform root, Bounds bounds)
    {
        foreach (string name in new[] { "Hand_R", "Hand_L" })
        {
            Transform hand = root.Find(name);
            if (hand == null)
                continue;

            // An anchor at the origin has no direction to push along, so it is left alone.
            Vector3 offset = hand.localPosition;
            if (offset.sqrMagnitude < 0.000001f)
                continue;

            // Extent of the bounds box along this anchor's direction.
            Vector3 dir = offset.normalized;
            Vector3 e = bounds.extents;
            // The box's half-width along dir, taken from the extents alone as if the box were
            // centered on the origin. With dir (1,0,0) and e.x = 0.04, surface is 0.04 and wanted
            // is 0.05. An anchor at 0.03 moves to 0.05. With e.x = 0.2, wanted is capped at 0.12.
            float surface = Mathf.Abs(dir.x) * e.x + Mathf.Abs(dir.y) * e.y + Mathf.Abs(dir.z) * e.z;
            float wanted = Mathf.Min(surface + 0.01f, MaxHandReach);

            if (wanted > offset.magnitude)
                hand.localPosition = dir * wanted;
        }
    }

    private static void SetUpUi(Item item, TreatDefinition def)
    {
        Item.ItemUIData ui = item.UIData;
        // AddTranslations upper-cases this same name to find its row in the localization table.
        ui.itemName = def.ItemName;

        Texture2D icon = Pigs.PigAssets.LoadTexture(Path.Combine(Pigs.PigAssets.TreatFolder(def.Folder), "icon.png"),
                                                     "Icon_" + def.Folder);
        if (icon != null)
        {
            ui.icon = icon;
        }
        else
        {
            Plugin.Log.LogWarning($"Treats: no icon for {def.Folder}");
        }

        ui.altIcon = null;
        ui.hasAltIcon = false;
        ui.hasColorBlindIcon = false;
        ui.iconPositionOffset = Vector3.zero;
        ui.iconRotationOffset = Vector3.zero;
        ui.iconScaleOffset = 1f;
        // Nulls become empty strings, and existing prompts are kept.
        ui.mainInteractPrompt ??= "";
        ui.secondaryInteractPrompt ??= "";

        item.itemTags = 0;
    }

    /// <summary>
    /// Where the game's loot tables can spawn each variant, and how rarely; nowhere when treats
    /// are not set to grow. Lobbies where someone lacks the mod are handled by the spawn patch.
    /// </summary>
    private static void SetUpSpawning(GameObject go, TreatDefinition def)
    {
        if (!go.TryGetComponent<LootData>(out LootData loot))
            loot = go.AddComponent<LootData>();

        // The setting is read once, at registration. With it off, the template has no spawn pools
        // at all.
        loot.spawnLocations = Plugin.TreatsGrow.Value ? def.Pools : 0;
        loot.Rarity = def.Rarity;
        // Clears any overrides copied from the berry, so def.Rarity alone applies.
        loot.rarityOverrides = [];
        loot.banInSolo = false;
        loot.useOtherItemForSpawningValidity = null;
    }

    private static void SetUpCooking(GameObject go)
    {
        if (!go.TryGetComponent<ItemCooking>(out ItemCooking cooking))
            cooking = go.AddComponent<ItemCooking>();

        cooking.disableCooking = false;
        cooking.wreckWhenCooked = false;
        cooking.preCooked = 0;
        // Default cooking and poison effects are ignored. Cooked numbers come from CookingPatch
        // calling ApplyStats instead.
        cooking.ignoreDefaultCookBehavior = true;
        cooking.ignoreDefaultPoisonBehavior = true;
        cooking.additionalCookingBehaviors = [];
    }

    /// <summary>
    /// Gives the item the actions a treat needs: hunger, extra stamina, cooling, poison and
    /// poison over time, all triggered like the hunger action. The amounts are set by ApplyStats.
    /// </summary>
    private static void SetUpActions(GameObject go)
    {
        if (!go.TryGetComponent<Action_RestoreHunger>(out Action_RestoreHunger hunger))
        {
            hunger = go.AddComponent<Action_RestoreHunger>();
            // Only an action added here gets OnConsumed. The berry's own hunger action keeps its
            // triggers, and the new actions copy them.
            hunger.OnConsumed = true;
        }

        // Only the animation, the eating and the hunger action of the berry stay.
        foreach (ItemAction action in go.GetComponents<ItemAction>())
        {
            // The pruning runs before the new actions are added, so they are not caught by it.
            if (action is not Action_PlayAnimation and not Action_Consume and not Action_RestoreHunger)
                Object.DestroyImmediate(action);
        }

        Add<Action_GiveExtraStamina>(go, hunger);
        // Two Action_ModifyStatus components are added, told apart only by statusType. ApplyStats
        // relies on that.
        Add<Action_ModifyStatus>(go, hunger).statusType = CharacterAfflictions.STATUSTYPE.Hot;
        Add<Action_ModifyStatus>(go, hunger).statusType = CharacterAfflictions.STATUSTYPE.Poison;
        Action_InflictPoison poison = Add<Action_InflictPoison>(go, hunger);
        poison.delay = 1.5f;
    }

    /// <summary>
    /// The new action copies every trigger flag from the given action, so it fires at the same
    /// moment.
    /// </summary>
    private static T Add<T>(GameObject go, ItemAction like) where T : ItemAction
    {
        T action = go.AddComponent<T>();
        action.OnPressed = like.OnPressed;
        action.OnHeld = like.OnHeld;
        action.OnReleased = like.OnReleased;
        action.OnCastFinished = like.OnCastFinished;
        action.OnCancelled = like.OnCancelled;
        action.OnSecondaryCastFinished = like.OnSecondaryCastFinished;
        action.OnSecondaryPressed = like.OnSecondaryPressed;
        action.OnSecondaryHeld = like.OnSecondaryHeld;
        action.OnSecondaryCancelled = like.OnSecondaryCancelled;
        action.OnConsumed = like.OnConsumed;
        return action;
    }

    /// <summary>
    /// Writes a variant's numbers for the given cooked level onto its item's actions; an action
    /// with nothing to give is switched off.
    /// </summary>
    public static void ApplyStats(GameObject go, TreatDefinition def, int cooked)
    {
        // The cooked level picks the numbers. It is 0 for a fresh template and timesCookedLocal
        // when called from CookingPatch.
        TreatStats stats = def.Stats(cooked);

        if (go.TryGetComponent<Action_RestoreHunger>(out Action_RestoreHunger hunger))
        {
            hunger.restorationAmount = stats.Hunger;
            hunger.enabled = stats.Hunger > 0f;
        }

        if (go.TryGetComponent<Action_GiveExtraStamina>(out Action_GiveExtraStamina stamina))
        {
            stamina.amount = stats.Stamina;
            stamina.enabled = stats.Stamina > 0f;
        }

        foreach (Action_ModifyStatus status in go.GetComponents<Action_ModifyStatus>())
        {
            if (status.statusType == CharacterAfflictions.STATUSTYPE.Hot)
            {
                // Cooling is negated, so a positive Cooling lowers the Hot status.
                status.changeAmount = -stats.Cooling;
                status.enabled = stats.Cooling > 0f;
            }
            else if (status.statusType == CharacterAfflictions.STATUSTYPE.Poison)
            {
                status.changeAmount = stats.Poison;
                status.enabled = stats.Poison > 0f;
            }
        }

        if (go.TryGetComponent<Action_InflictPoison>(out Action_InflictPoison dot))
        {
            dot.poisonPerSecond = Dot;
            // Total poison divided by the fixed rate gives the duration. A PoisonOverTime of 0.05
            // lasts 5 seconds at 0.01 per second.
            dot.inflictionTime = stats.PoisonOverTime / Dot;
            dot.enabled = stats.PoisonOverTime > 0f;
        }
    }

    private const float Dot = 0.01f;

    private static void AddTranslations(TreatDefinition def)
    {
        LocalizedText.Language[] all = (LocalizedText.Language[])Enum.GetValues(typeof(LocalizedText.Language));
        // One name per value of the language enum, in the order Enum.GetValues returns them.
        List<string> names = all.Select(l => Lang.ForGameLanguage(l, "treat." + def.Key + ".name")).ToList();

        LocalizedText.mainTable[LocalizedText.GetNameIndex(def.ItemName.ToUpperInvariant())] = names;
    }

    private static void LogSourceDetails(Item source)
    {
        // Only logs the source berry's details when verbose logging is on.
        if (!Plugin.VerboseLogging.Value)
            return;

        MeshFilter mesh = source.GetComponentInChildren<MeshFilter>(true);
        string hands = string.Join(", ", new[] { "Hand_R", "Hand_L" }
            .Select(n => source.transform.Find(n))
            .Where(t => t != null)
            .Select(t => $"{t.name} {t.localPosition}"));

        Plugin.Log.LogInfo($"Treats: {source.name} scale {source.transform.localScale}, "
            + $"mesh {(mesh != null && mesh.sharedMesh != null ? mesh.sharedMesh.bounds.size.ToString("0.000") : "?")}, "
            + $"defaultPos {source.defaultPos}, hands {hands}, mass {source.mass}");
    }

    private static void LogSpawnOdds()
    {
        if (s_registered.Count == 0)
            return;

        try
        {
            // PopulateLootData fills AllSpawnWeightData, which GetPercentageOdds reads. The
            // finally clears it again even when a lookup throws.
            LootData.PopulateLootData();
            foreach (SpawnPool pool in new[] { SpawnPool.LilBushTimeCritical, SpawnPool.BigBush })
            {
                IEnumerable<string> parts = s_registered.Select(r =>
                    $"{r.Def.Folder} {LootData.GetPercentageOdds(r.Item.itemID, pool):0.#}%");
                Plugin.Log.LogInfo($"Treats: chance per {pool} bush: {string.Join(", ", parts)}");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Treats: could not compute spawn odds: {e.Message}");
        }
        finally
        {
            LootData.AllSpawnWeightData = null;
        }
    }

    [HarmonyPatch(typeof(ItemCooking), nameof(ItemCooking.UpdateCookedBehavior))]
    private static class CookingPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemCooking __instance)
        {
            // Runs after the game updates an item's cooked behavior. For a treat it rewrites the
            // numbers for the local cooked count, and other items are left untouched.
            if (__instance.TryGetComponent(out Item item) && TryGet(item, out TreatDefinition def))
                ApplyStats(__instance.gameObject, def, __instance.timesCookedLocal);
        }
    }
}
