/*
 * Clones an existing game item once per treat definition, plus the pea jar, and rebuilds each
 * clone's model, collider, icon, loot data, cooking and eat actions before registering it as a new
 * item. Register runs the whole sequence once. It stops early without the item database or the
 * berry. It keeps each template that received its own item id in one of two lists, bush treats or
 * luggage treats, and then installs four Harmony patches. Those two lists are the shared state
 * that every later lookup, pick and patch reads. At runtime the patches force the first campfire
 * bushes to spawn, swap some bush berries for treats on the master client, return a treat's source
 * item when someone lacks the mod, and reapply stats when a treat is cooked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GuineaPigsAndTreats.Models;
using GuineaPigsAndTreats.Pigs;
using GuineaPigsAndTreats.Net;
using HarmonyLib;
using Photon.Pun;
using PEAKLib.Items;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace GuineaPigsAndTreats.Treats;

/// <summary>
/// Turns one item the game already has (a red berry) into every treat.
///
/// Starting from the berry gives each treat the game's own eating rig; its model,
/// collider, icon, spawning, cooking and effects are replaced.
///
/// On the berry bushes a treat takes the place of a few berries; a bush that got none
/// raises the next bush's chance. The bush by each of the first two campfires on a map
/// always holds treats (<see cref="BushPatch"/>). Spawning is gated on every player
/// having the mod.
/// </summary>
internal static class TreatItems
{
    // The berry everything derives from.
    private const string SourceItem = "Apple Berry Red";

    // Keeps the treats' hands close to the model.
    private const float MaxHandReach = 0.12f;
    // The campfire's bush: the nearest berry bush holding treats within this distance.
    private const float CampfireBushRange = 50f;
    // ...of the first campfires on a map.
    private const int CampfiresWithTreats = 2;
    // Sides of the jar's collider.
    private const int Slices = 10;

    /// <summary>
    /// Bush-grown treats with their registered templates. PickTreat draws only from this list, and
    /// TryGet searches it before s_luggage.
    /// </summary>
    private static readonly List<(TreatDefinition Def, Item Item)> s_registered = new();
    /// <summary>
    /// Treats marked InLuggage. They never go on bushes; SetUpSpawning gives them loot pools, and
    /// LogSpawnOdds reports their odds.
    /// </summary>
    private static readonly List<(TreatDefinition Def, Item Item)> s_luggage = new();
    private static Item s_source;
    /// <summary>
    /// Created on the first AddCollider call and then shared by every treat's collider.
    /// </summary>
    private static PhysicsMaterial s_physicsMaterial;
    /// <summary>
    /// Cached by JarGlass so all glass parts share one material. It stays null if the shader is
    /// missing, so JarGlass tries the lookup again on each call.
    /// </summary>
    private static Material s_glass;
    /// <summary>
    /// Local offsets written by HoldJar; the left hand uses JarHand with x negated.
    /// </summary>
    private static readonly Vector3 JarHoldPoint = new(0f, 0.12f, 0.75f);
    private static readonly Vector3 JarHand = new(0.155f, -0.05f, -0.02f);

    /// <summary>
    /// Each definition is handled inside its own try, so a bad asset loses only that treat. The
    /// patches are installed whenever the database and the berry were found, even if every
    /// definition failed.
    /// </summary>
    public static void Register()
    {
        ItemDatabase database = SingletonAsset<ItemDatabase>.Instance;
        if (database == null)
        {
            // Without it there is no berry to derive from or register to.
            Plugin.Log.LogError("Treats: the game's item database is not available; treats are disabled.");
            return;
        }
        Item source = FindItem(database, SourceItem);
        s_source = source;
        if (source == null)
        {
            Plugin.Log.LogError(
                $"Treats: '{SourceItem}' not found in the item database; treats are disabled.");
            return;
        }

        // Only logs, and only when verbose logging is on.
        LogSourceDetails(source);

        // Clones are instantiated under this inactive object so their components do not wake
        // before they are rebuilt. The finally block destroys it whatever happens.
        var holder = new GameObject("GuineaPigs treat templates");
        holder.SetActive(false);
        try
        {
            // PeaJar is not part of All and is appended here. GrowsTreats reads only All, so the
            // jar's pools never make a bush grow treats.
            foreach (TreatDefinition def in TreatDefinition.All.Append(TreatDefinition.PeaJar))
            {
                try
                {
                    // Most definitions start from the berry already found; the others name a
                    // different source item, which is looked up by prefab name.
                    Item baseItem = def.Source == SourceItem ? source : FindItem(database, def.Source);
                    if (baseItem == null)
                    {
                        Plugin.Log.LogError(
                            $"Treats: '{def.Source}' not found in the item database; no {def.Folder}.");
                        continue;
                    }

                    Item item = CreateTemplate(def, baseItem, holder.transform);
                    // Registration is expected to give the clone its own itemID; the check below
                    // confirms that it did.
                    new ItemContent(item).Register(Plugin.Mod);

                    // A clone that still carries the source's id, or whose id maps to a different
                    // database entry, is added to neither list, so no lookup, pick or patch ever
                    // uses it.
                    if (item.itemID == baseItem.itemID
                        || !database.itemLookup.TryGetValue(item.itemID, out Item registered)
                        || registered != item)
                    {
                        Plugin.Log.LogError(
                            $"Treats: {def.Folder} did not get its own item id; skipping it.");
                        continue;
                    }

                    (def.InLuggage ? s_luggage : s_registered).Add((def, item));
                    // Logs the raw stats (cooked level 0) and the hunger after one cook (level 1).
                    TreatStats raw = def.Stats(0);
                    Plugin.Log.LogInfo(
                        $"Treats: registered {item.name} (id {item.itemID}); raw: hunger {raw.Hunger:0.###}, " +
                        $"stamina {raw.Stamina:0.###}, cooling {raw.Cooling:0.###}, poison {raw.PoisonOverTime:0.###}; " +
                        $"cooked hunger {def.Stats(1).Hunger:0.###}; uses {item.totalUses}");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Treats: could not create {def.Folder}: {ex}");
                }
            }
        }
        finally
        {
            // Destroy is deferred to the end of the frame. The templates were already unparented
            // in CreateTemplate, so they survive it.
            UnityEngine.Object.Destroy(holder);
        }
        PeaGas.Init();
        // All four patch classes are applied under the plugin's id.
        Harmony.CreateAndPatchAll(typeof(CookingPatch), Plugin.Id);
        Harmony.CreateAndPatchAll(typeof(BushChancePatch), Plugin.Id);
        Harmony.CreateAndPatchAll(typeof(BushPatch), Plugin.Id);
        Harmony.CreateAndPatchAll(typeof(SpawnPatch), Plugin.Id);
        // Runs last, once the patches and both lists are in place.
        LogSpawnOdds();
    }

    /// <summary>
    /// Matches by itemID rather than by reference, so spawned copies of a template count as that
    /// treat. The search is linear over both lists, bush treats first.
    /// </summary>
    public static bool TryGet(Item item, out TreatDefinition def)
    {
        foreach ((TreatDefinition d, Item i) in s_registered.Concat(s_luggage))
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

    /// <summary>
    /// Linear scan of the database by prefab name; returns the first match, or null when there is
    /// none.
    /// </summary>
    private static Item FindItem(ItemDatabase database, string prefabName)
        => database.itemLookup.Values.FirstOrDefault(i => i != null && i.name == prefabName);

    /// <summary>
    /// SetUpActions must come before ApplyStats, because ApplyStats only fills actions that already
    /// exist on the object.
    /// </summary>
    private static Item CreateTemplate(TreatDefinition def, Item source, Transform holder)
    {
        // Instantiated under the inactive holder, deactivated itself, then detached with
        // worldPositionStays false. The clone therefore stays inactive and keeps its local values
        // after the holder is destroyed.
        GameObject go = UnityEngine.Object.Instantiate(source.gameObject, holder);
        go.SetActive(false);
        go.transform.SetParent(null, false);
        go.name = def.Folder;
        // Kept across scene loads, so the registered templates stay valid on every map.
        UnityEngine.Object.DontDestroyOnLoad(go);

        var item = go.GetComponent<Item>();
        // A Uses value of 0 or less keeps the berry's own use count.
        if (def.Uses > 0) item.totalUses = def.Uses;

        ReplaceVisuals(go, def);
        SetUpUi(item, def);
        SetUpSpawning(go, def);
        SetUpCooking(go);
        SetUpActions(go, def);
        ApplyStats(go, def, 0);
        AddTranslations(def);
        return item;
    }

    // ---- model ----

    private static void ReplaceVisuals(GameObject go, TreatDefinition def)
    {
        // Everything the berry had to make it look like a berry goes.
        Collider model = go.GetComponentsInChildren<Collider>(true).FirstOrDefault(c => !c.isTrigger);
        // The layer is read from the first solid collider before the colliders are destroyed, so
        // the new parts sit on the layer the berry's physics used. It falls back to the root's
        // layer.
        int modelLayer = model != null ? model.gameObject.layer : go.layer;
        // DestroyImmediate is used so the removals finish before new parts are added and before
        // the leftover count below.
        foreach (LODGroup group in go.GetComponentsInChildren<LODGroup>(true))
            UnityEngine.Object.DestroyImmediate(group);
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers of any other kind, such as particle renderers, are kept.
            if (r is MeshRenderer or SkinnedMeshRenderer) UnityEngine.Object.DestroyImmediate(r);
        }
        foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            UnityEngine.Object.DestroyImmediate(mf);
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(c);

        bool jar = def.Kind == TreatKind.PeaJar;
        // The jar's parts go under one child of their own.
        Transform parent = go.transform;
        // For the jar, the model and the lid go under a new Visual child, while its collider goes
        // on a separate Collider child of the root.
        if (jar)
        {
            var child = new GameObject("Visual") { layer = modelLayer };
            child.transform.SetParent(go.transform, false);
            parent = child.transform;
        }
        // For the jar, parts whose name contains "glass" get JarGlass and the other parts get
        // null. A null result becomes an exception, which Register's per-treat catch logs, so only
        // this treat is skipped.
        MeshRenderer body = StaticModel.Create(parent,
            "Treat_" + def.Folder,
            PigAssets.TreatFolder(def.Folder),
            jar ? (Func<string, Material>)(part => part.Contains("glass") ? JarGlass() : null) : null, jar)
            ?? throw new FileNotFoundException("Missing model in " + PigAssets.TreatFolder(def.Folder));
        body.gameObject.layer = modelLayer;
        body.transform.localScale = Vector3.one * def.ModelScale;
        // Mesh bounds are in the mesh's own unscaled space. The collider added to the scaled body
        // inherits its scale, but MoveHands works on the root and needs the bounds scaled by hand.
        Bounds bounds = body.GetComponent<MeshFilter>().sharedMesh.bounds;

        MeshRenderer lid = null;
        if (jar)
        {
            string lidFolder = Path.Combine(PigAssets.TreatFolder(def.Folder), "Lid");
            lid = StaticModel.Create(parent,
                "Treat_" + def.Folder + "_Lid",
                lidFolder, null, true)
                ?? throw new FileNotFoundException("Missing model in " + lidFolder);
            lid.gameObject.name = "Lid";
            lid.gameObject.layer = modelLayer;
            lid.transform.localScale = Vector3.one * def.ModelScale;
            // The lid's bounds are merged in so the jar's column spans both the jar and its lid.
            bounds.Encapsulate(lid.GetComponent<MeshFilter>().sharedMesh.bounds);
            GameObject jarCol = new("Collider") { layer = modelLayer };
            jarCol.transform.SetParent(go.transform, false);
            AddJarCollider(jarCol, bounds, def.Folder);
            // The jar uses a fixed hold point and fixed hand offsets instead of fitting the hands
            // to its bounds.
            HoldJar(go.GetComponent<Item>());
        }
        else
        {
            AddCollider(body.gameObject, bounds, def.Folder);
            // For example, bounds with center (0, 0.1, 0) and size (0.2, 0.4, 0.2) at ModelScale
            // 0.5 become center (0, 0.05, 0) and size (0.1, 0.2, 0.1).
            MoveHands(go.transform, new Bounds(bounds.center * def.ModelScale, bounds.size * def.ModelScale));
        }

        // A cucumber carries a flower.
        if (def.Kind == TreatKind.Cucumber)
        {
            string flowerFolder = Path.Combine(PigAssets.TreatFolder(def.Folder), "Flower");
            MeshRenderer flower = StaticModel.Create(go.transform,
                "Treat_" + def.Folder + "_Flower", flowerFolder, null, true);
            // The flower is optional. Without its model the cucumber simply has no flower and no
            // TreatFlower.
            if (flower != null)
            {
                flower.gameObject.name = "Flower";
                flower.gameObject.layer = modelLayer;
                flower.transform.localScale = Vector3.one * def.ModelScale;
                flower.shadowCastingMode = ShadowCastingMode.Off;
                go.AddComponent<TreatFlower>();
            }
        }

        SetUpPhysics(go);

        // What is left of the berry is whatever is neither the model nor the flower.
        int leftover = go.GetComponentsInChildren<MeshRenderer>(true)
            .Count(r => r != body && r != lid && r.name != "Flower");
        if (leftover > 0)
            Plugin.Log.LogWarning($"Treats: {leftover} of the berry's renderers could not be " +
                $"removed from {def.Folder}");

        var item = go.GetComponent<Item>();
        // The body is the main renderer. Only the jar has an extra renderer, the lid; the flower
        // is in neither.
        item.mainRenderer = body;
        item.addtlRenderers = lid != null ? new Renderer[] { lid } : Array.Empty<Renderer>();

        // Added last, once the Visual, Lid and Collider children exist.
        if (jar) go.AddComponent<PeaJarParts>();
    }

    /// <summary>Where the jar is held, and where the hands sit on it.</summary>
    private static void HoldJar(Item item)
    {
        Transform right = item.transform.Find("Hand_R");
        Transform left = item.transform.Find("Hand_L");
        // Logs the berry's hold point and hand offsets before they are overwritten.
        Plugin.Verbose($"Treats: the cookies' hold point {item.defaultPos}, hands {right?.localPosition} {left?.localPosition}");
        item.defaultPos = JarHoldPoint;
        if (right != null) right.localPosition = JarHand;
        // Mirrored so both hands hang the same way.
        if (left != null) left.localPosition = new Vector3(-JarHand.x, JarHand.y, JarHand.z);
    }

    /// <summary>
    /// A convex mesh collider sized to the model: the default sphere covers nothing like it.
    /// </summary>
    private static void AddCollider(GameObject target, Bounds bounds, string name)
    {
        // Zero bounce with the Minimum combine keeps the treat from bouncing off anything. The
        // Maximum friction combine uses the higher of the two frictions, so treats grip even
        // slippery ground.
        s_physicsMaterial ??= new PhysicsMaterial("GuineaPigs treat")
        {
            bounciness = 0f,
            bounceCombine = PhysicsMaterialCombine.Minimum,
            dynamicFriction = 0.9f,
            staticFriction = 1f,
            frictionCombine = PhysicsMaterialCombine.Maximum,
        };
        MeshCollider mc = target.AddComponent<MeshCollider>();
        // The hull is built from bounds in the target's local space, so the target's scale sizes
        // it.
        mc.sharedMesh = HullMesh(bounds, name);
        // Unity requires a convex MeshCollider when it sits on a non-kinematic Rigidbody.
        mc.convex = true;
        mc.sharedMaterial = s_physicsMaterial;
    }

    /// <summary>
    /// A ten-sided column around the jar and its lid.
    /// </summary>
    private static void AddJarCollider(GameObject target, Bounds bounds, string name)
    {
        // Builds an elliptical prism. The first Slices points form the bottom ring and the next
        // Slices points the top ring, with radii taken from the x and z extents.
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        foreach (float y in new[] { bounds.min.y, bounds.max.y })
            for (int i = 0; i < Slices; i++)
            {
                // With Slices at 10 the points are 36 degrees apart. Vertex i lies on the bottom
                // ring, and Slices + i is the top vertex at the same angle.
                float angle = 2f * Mathf.PI * i / Slices;
                vertices.Add(new Vector3(
                    bounds.center.x + Mathf.Cos(angle) * bounds.extents.x,
                    y,
                    bounds.center.z + Mathf.Sin(angle) * bounds.extents.z));
            }
        for (int i = 0; i < Slices; i++)
        {
            // j wraps to 0 after the last side, which closes the ring.
            int j = (i + 1) % Slices;
            // Two triangles close the side quad between bottom i, j and top i, j.
            triangles.AddRange(new[] { i, Slices + i, j, j, Slices + i, Slices + j });
            // The caps are fans from vertex 0 on the bottom and vertex Slices on the top, with
            // opposite winding. Skipping i = 0 and the wrap to j = 0 leaves Slices - 2 = 8
            // triangles per cap.
            if (i >= 1 && j != 0) triangles.AddRange(new[] { 0, j, i, Slices, Slices + i, Slices + j });
        }
        var mesh = new Mesh { name = name + "_hull", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        mesh.RecalculateNormals();

        // AddCollider supplies the shared material, the convex flag and a HullMesh hull; that hull
        // is then replaced by the prism, and the collider stays convex.
        AddCollider(target, bounds, name);
        target.GetComponent<MeshCollider>().sharedMesh = mesh;
    }

    /// <summary>A see-through URP/Lit material for the pea jar's glass parts.</summary>
    private static Material JarGlass()
    {
        if (s_glass != null) return s_glass;
        // If the shader is not found, null is returned, the same value the callback gives for
        // non-glass parts.
        Shader lit = Shader.Find("Universal Render Pipeline/Lit");
        if (lit == null)
        {
            Plugin.Log.LogWarning("Treats: URP/Lit not found; the pea jar's plastic is opaque.");
            return null;
        }

        var material = new Material(lit) { name = "GuineaPigs PeaJar glass" };
        // Setting _Surface alone does not make URP transparent. The blend factors, ZWrite, the
        // RenderType tag, the keywords and the queue are all set here by hand.
        material.SetFloat("_Surface", 1f);   // Transparent
        material.SetFloat("_Blend", 0f);     // Alpha
        material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        material.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
        material.SetFloat("_DstBlendAlpha", (float)BlendMode.OneMinusSrcAlpha);
        material.SetFloat("_ZWrite", 0f);
        // Double-sided.
        material.SetFloat("_Cull", 0f);
        material.SetFloat("_AlphaClip", 0f);
        material.SetFloat("_Metallic", 0f);
        material.SetFloat("_Smoothness", 0.8f);
        material.SetFloat("_EnvironmentReflections", 0f);
        material.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        material.SetFloat("_BlendModePreserveSpecular", 0f);
        // An alpha of 0.09 leaves the plastic almost fully see-through with a faint blue-white
        // tint.
        material.SetColor("_BaseColor", new Color(0.9f, 0.96f, 1f, 0.09f));
        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        // 3000 is Unity's Transparent queue, so the glass draws after opaque geometry.
        material.renderQueue = 3000;
        s_glass = material;
        return s_glass;
    }

    /// <summary>
    /// A convex hull of rings around the model's long axis, closed by a point at each end.
    /// </summary>
    private static Mesh HullMesh(Bounds bounds, string name)
    {
        // The long axis, and the two across it.
        Vector3 ext = bounds.extents;
        // Ties favour x, then y. For example, extents (0.1, 0.3, 0.1) give longAxis 1 (y), a1 = 2
        // (z) and a2 = 0 (x).
        int longAxis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
        int a1 = (longAxis + 1) % 3;
        int a2 = (longAxis + 2) % 3;

        // Maps unit coordinates, each from -1 to 1 of the extents, into bounds space. Points are
        // shrunk to 97% about the center, so the hull sits just inside the mesh bounds.
        Vector3 Point(float along, float at, float by)
        {
            Vector3 p = Vector3.zero;
            p[longAxis] = along * ext[longAxis];
            p[a1] = at * ext[a1];
            p[a2] = by * ext[a2];
            return bounds.center + p * 0.97f;
        }

        // A long, thin model gets five rings of six sides; a rounder one four rings of
        // seven sides, each ring turned a little against the last.
        bool stick = ext[longAxis] > (ext[a1] + ext[a2]) * 0.8f;
        (float At, float Size)[] rings = stick
            ? new[] { (-0.9f, 0.6f), (-0.55f, 0.97f), (0f, 1f), (0.55f, 0.97f), (0.9f, 0.6f) }
            : new[] { (-0.7f, 0.71f), (-0.2f, 0.98f), (0.35f, 0.94f), (0.8f, 0.6f) };
        int sides = stick ? 6 : 7;

        // Point 0 is the tip at -1 along the long axis. Ring r's vertices start at index 1 + r *
        // sides, and the last point is the tip at +1.
        var points = new List<Vector3> { Point(-1f, 0f, 0f) };
        foreach ((float at, float size) in rings)
            for (int i = 0; i < sides; i++)
            {
                // On a rounder model each ring is turned by half its position, measured in sides.
                // For example, at = -0.7 turns the ring by -0.35 of a side, which is -18 degrees
                // with seven sides.
                float angle = 2f * Mathf.PI * (i + (stick ? 0f : at * 0.5f)) / sides;
                points.Add(Point(at, Mathf.Cos(angle) * size, Mathf.Sin(angle) * size));
            }
        points.Add(Point(1f, 0f, 0f));

        var triangles = new List<int>();
        int last = points.Count - 1;
        // For each side this adds one fan triangle to the near tip, two triangles per gap between
        // neighbouring rings, and one fan triangle to the far tip. A stick has 32 points and 60
        // triangles; a rounder model has 30 points and 56 triangles.
        for (int i = 0; i < sides; i++)
        {
            int j = (i + 1) % sides;
            triangles.AddRange(new[] { 0, 1 + j, 1 + i });
            for (int ring = 0; ring < rings.Length - 1; ring++)
            {
                int first = 1 + ring * sides;
                int second = 1 + (ring + 1) * sides;
                triangles.AddRange(new[] { first + i, first + j, second + j, first + i, second + j, second + i });
            }
            int end = 1 + (rings.Length - 1) * sides;
            triangles.AddRange(new[] { end + i, end + j, last });
        }

        var mesh = new Mesh { name = "Treat_" + name + "_hull" };
        mesh.SetVertices(points);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Damps the treat's rolling and sliding.</summary>
    private static void SetUpPhysics(GameObject go)
    {
        // A Rigidbody is added only if the berry had none. Angular damping of 2.5 against linear
        // damping of 0.15 makes rolling die out far sooner than sliding.
        if (!go.TryGetComponent(out Rigidbody rb)) rb = go.AddComponent<Rigidbody>();
        rb.angularDamping = 2.5f;
        rb.linearDamping = 0.15f;
    }

    /// <summary>Moves the hands out to the model's surface, no further than <see cref="MaxHandReach"/>.</summary>
    private static void MoveHands(Transform root, Bounds bounds)
    {
        foreach (string name in new[] { "Hand_R", "Hand_L" })
        {
            Transform hand = root.Find(name);
            if (hand == null) continue;
            Vector3 position = hand.localPosition;
            // A hand at the origin has no direction to push along, so it is left where it is.
            if (position.sqrMagnitude < 1e-6f) continue;

            // How far the model pokes towards its own hand, along that hand's direction,
            // plus a fingertip's worth of room.
            Vector3 direction = position.normalized;
            Vector3 extents = bounds.extents;
            // This is the box's support distance in the hand's direction. For example, direction
            // (1, 0, 0) with extents (0.05, 0.1, 0.05) gives 0.05, so wanted is 0.06.
            float reach = Mathf.Abs(direction.x) * extents.x
                + Mathf.Abs(direction.y) * extents.y
                + Mathf.Abs(direction.z) * extents.z;
            float wanted = Mathf.Min(reach + 0.01f, MaxHandReach);
            // Hands are only pushed outwards, never pulled in. A hand already 0.2 away stays
            // there, even though MaxHandReach is 0.12.
            if (wanted <= position.magnitude) continue;

            hand.localPosition = direction * wanted;
        }
    }

    // ---- ui ----

    private static void SetUpUi(Item item, TreatDefinition def)
    {
        Item.ItemUIData ui = item.UIData;
        ui.itemName = def.ItemName;

        // If no icon is found, the berry's icon stays and only a warning is logged.
        Texture2D icon = PigAssets.LoadTexture(Path.Combine(PigAssets.TreatFolder(def.Folder), "icon.png"), "Icon_" + def.Folder);
        if (icon != null)
            ui.icon = icon;
        else
            Plugin.Log.LogWarning($"Treats: no icon for {def.Folder}");

        // Clears the berry's alternate and colour-blind icons and resets the icon offsets made for
        // the berry's image.
        ui.altIcon = null;
        ui.hasAltIcon = false;
        ui.hasColorBlindIcon = false;
        ui.iconPositionOffset = Vector3.zero;
        ui.iconRotationOffset = Vector3.zero;
        ui.iconScaleOffset = 1f;
        // Existing prompts are kept; they are filled with empty strings only when null.
        ui.mainInteractPrompt ??= "";
        ui.secondaryInteractPrompt ??= "";
        // Drops every tag the berry carried.
        item.itemTags = 0;
    }

    // ---- spawning ----

    private static void SetUpSpawning(GameObject go, TreatDefinition def)
    {
        if (!go.TryGetComponent(out LootData loot)) loot = go.AddComponent<LootData>();
        // Bush treats get no loot pool here, which leaves BushPatch to place them on bushes.
        // Luggage treats take their definition's pools.
        loot.spawnLocations = def.InLuggage ? def.Pools : 0;
        loot.Rarity = def.Rarity;
        // A new, empty list, so none of the berry's rarity overrides carry over.
        loot.rarityOverrides = new List<ItemRarityOverride>();
        loot.banInSolo = false;
        loot.useOtherItemForSpawningValidity = null;
    }

    // ---- cooking ----

    private static void SetUpCooking(GameObject go)
    {
        if (!go.TryGetComponent(out ItemCooking cooking)) cooking = go.AddComponent<ItemCooking>();
        cooking.disableCooking = false;
        cooking.wreckWhenCooked = false;
        // Every treat starts uncooked.
        cooking.preCooked = 0;
        // The treats' own stats are applied when cooked (CookingPatch).
        cooking.ignoreDefaultCookBehavior = true;
        // Cooking poison is left to the treat's own stats, not the game's default.
        cooking.ignoreDefaultPoisonBehavior = true;
        // None of the berry's extra cooking behaviours carry over.
        cooking.additionalCookingBehaviors = Array.Empty<AdditionalCookingBehavior>();
    }

    // ---- actions ----

    private static void SetUpActions(GameObject go, TreatDefinition def)
    {
        // The berry's cure actions go; the animation (the pose) stays.
        if (!go.TryGetComponent(out Action_RestoreHunger eat))
        {
            // If the berry had no hunger action, one is created that fires on consume. It then
            // serves as the pattern whose trigger flags Add copies.
            eat = go.AddComponent<Action_RestoreHunger>();
            eat.OnConsumed = true;
        }
        foreach (ItemAction action in go.GetComponents<ItemAction>())
        {
            // These four action types are kept; every other ItemAction the berry had is destroyed
            // at once.
            if (action is Action_PlayAnimation or Action_Consume or Action_RestoreHunger or Action_ReduceUses)
                continue;
            UnityEngine.Object.DestroyImmediate(action);
        }

        // Only the pea jar gets the gas action.
        if (def.Kind == TreatKind.PeaJar) Add<Action_PeaGas>(go, eat);
        Add<Action_GiveExtraStamina>(go, eat);
        // The two Action_ModifyStatus components differ only in statusType, which ApplyStats
        // relies on to fill each one.
        Action_ModifyStatus cooling = Add<Action_ModifyStatus>(go, eat);
        cooling.statusType = CharacterAfflictions.STATUSTYPE.Hot;
        Action_ModifyStatus poison = Add<Action_ModifyStatus>(go, eat);
        poison.statusType = CharacterAfflictions.STATUSTYPE.Poison;
        Action_InflictPoison dot = Add<Action_InflictPoison>(go, eat);
        // ApplyStats never touches delay, so it holds for both raw and cooked treats.
        dot.delay = 1.5f;
    }

    /// <summary>
    /// Copies every trigger flag from like, so the new action fires on the same events as the
    /// hunger action.
    /// </summary>
    private static T Add<T>(GameObject go, ItemAction like) where T : ItemAction
    {
        var action = go.AddComponent<T>();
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

    /// <summary>Writes a treat's stats into its cure actions (also at cook time).</summary>
    public static void ApplyStats(GameObject go, TreatDefinition def, int cooked)
    {
        // cooked is the number of times cooked: 0 when the template is created, and
        // timesCookedLocal when CookingPatch calls this.
        TreatStats stats = def.Stats(cooked);

        if (go.TryGetComponent(out Action_RestoreHunger eat))
        {
            eat.restorationAmount = stats.Hunger;
            // Each action is disabled when its stat is zero or below, although the value is still
            // written.
            eat.enabled = stats.Hunger > 0f;
        }
        if (go.TryGetComponent(out Action_GiveExtraStamina run))
        {
            run.amount = stats.Stamina;
            run.enabled = stats.Stamina > 0f;
        }
        foreach (Action_ModifyStatus modify in go.GetComponents<Action_ModifyStatus>())
        {
            if (modify.statusType == CharacterAfflictions.STATUSTYPE.Hot)
            {
                // For example, a Cooling of 0.2 writes -0.2 to the Hot status.
                modify.changeAmount = -stats.Cooling; // negative cools
                modify.enabled = stats.Cooling > 0f;
            }
            else if (modify.statusType == CharacterAfflictions.STATUSTYPE.Poison)
            {
                modify.changeAmount = stats.Poison;
                modify.enabled = stats.Poison > 0f;
            }
        }
        if (go.TryGetComponent(out Action_InflictPoison sick))
        {
            // The poison over time comes at a slow, fixed rate.
            sick.poisonPerSecond = TreatDefinition.RawZucchiniPoisonPerSecond;
            // Duration is the total divided by the rate. For example, a PoisonOverTime of ten
            // times the rate lasts ten seconds.
            sick.inflictionTime = stats.PoisonOverTime / TreatDefinition.RawZucchiniPoisonPerSecond;
            sick.enabled = stats.PoisonOverTime > 0f;
        }
    }

    private static void AddTranslations(TreatDefinition def)
    {
        // Builds one name per game language, in the order of the Language enum, from the treat's
        // key. The list is stored in the main table under the index for the uppercased item name.
        LocalizedText.Language[] languages = (LocalizedText.Language[])Enum.GetValues(typeof(LocalizedText.Language));
        var names = languages.Select(l => Lang.ForGameLanguage(l, "treat." + def.Key + ".name")).ToList();
        LocalizedText.mainTable[LocalizedText.GetNameIndex(def.ItemName.ToUpperInvariant())] = names;
    }

    // ----

    private static void LogSourceDetails(Item source)
    {
        if (!Plugin.VerboseLogging.Value) return;
        MeshFilter mf = source.GetComponentInChildren<MeshFilter>(true);
        string hands = string.Join(", ",
            new[] { "Hand_R", "Hand_L" }
                .Select(n => source.transform.Find(n))
                .Where(t => t != null)
                .Select(t => $"{t.name} {t.localPosition}"));
        Plugin.Log.LogInfo(
            $"Treats: {source.name} scale {source.transform.localScale}, mesh " +
            $"{(mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds.size.ToString("0.000") : "?")}, " +
            $"defaultPos {source.defaultPos}, hands {hands}, mass {source.mass}");
    }

    /// <summary>Logs how treats grow, and each luggage treat's odds per pool.</summary>
    private static void LogSpawnOdds()
    {
        // Returns before touching the loot tables when no bush treat registered, even if some
        // luggage treats did.
        if (s_registered.Count == 0) return;
        try
        {
            // Builds the game's spawn-weight table so GetPercentageOdds can read it. The finally
            // block clears the table again.
            LootData.PopulateLootData();
            // The bush message is fixed text and is not computed from the spawn tables.
            Plugin.Log.LogInfo(Plugin.TreatsGrow.Value
                ? $"Treats: 1-3 among the berries on about every second Shore and Tropics bush " +
                  $"(never more than three in a row without), and always on the bush by each " +
                  $"of the first two campfires"
                : "Treats: not growing (TreatsGrowOnBushes is off)");
            foreach ((TreatDefinition def, Item item) in s_luggage)
            {
                Item source = FindItem(SingletonAsset<ItemDatabase>.Instance, def.Source);
                // Each luggage treat is shown beside its source item's odds.
                foreach (SpawnPool pool in new[] { SpawnPool.Luggage, SpawnPool.LuggageRare })
                {
                    Plugin.Log.LogInfo(
                        $"Treats: chance per {pool} luggage item: {def.Folder} {LootData.GetPercentageOdds(item.itemID, pool):0.##}%" +
                        (source != null
                            ? $", {def.Source} {LootData.GetPercentageOdds(source.itemID, pool):0.##}%"
                            : ""));
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Treats: could not compute spawn odds: {ex.Message}");
        }
        finally
        {
            // Let the game build its table again later.
            LootData.AllSpawnWeightData = null;
        }
    }

    /// <summary>Whether bushes of this pool can hold treats.</summary>
    private static bool GrowsTreats(SpawnPool pool)
        => TreatDefinition.All.Any(d => (d.Pools & pool) != 0);

    /// <summary>Whether this is the bush by one of the first campfires on the map.</summary>
    private static bool IsCampfireBush(BerryBush bush)
    {
        // Uses the same filters as NearestBush, so only a bush that NearestBush could pick can
        // ever match.
        if (!Plugin.TreatsGrow.Value || bush.spawnMode != Spawner.SpawnMode.SinglePrefab
            || !GrowsTreats(bush.spawnPool))
            return false;
        MapHandler maps = MapHandler.Instance;
        if (maps == null || maps.segments == null) return false;
        // Only the first CampfiresWithTreats segments are checked. A bush belongs to a segment
        // when it is a child of that segment's parent.
        for (int i = 0; i < maps.segments.Length && i < CampfiresWithTreats; i++)
        {
            MapHandler.MapSegment segment = maps.segments[i];
            if (segment.segmentParent == null || !bush.transform.IsChildOf(segment.segmentParent.transform))
                continue;
            // Cached per segment object, so NearestBush runs once per segment. A null result is
            // cached too, which means that segment has no campfire bush.
            int key = segment.segmentParent.GetInstanceID();
            if (!s_campfireBushBySegment.TryGetValue(key, out BerryBush named))
            {
                named = NearestBush(segment.segmentParent, segment.segmentCampfire);
                s_campfireBushBySegment[key] = named;
            }
            return named == bush;
        }
        return false;
    }

    /// <summary>
    /// Filled by IsCampfireBush and keyed by the instance id of the segment's parent object.
    /// </summary>
    private static readonly Dictionary<int, BerryBush> s_campfireBushBySegment = new();

    private static BerryBush NearestBush(GameObject segment, GameObject campfireRoot)
    {
        // Without a campfire object there is no campfire bush.
        if (campfireRoot == null) return null;
        var campfire = campfireRoot.GetComponentInChildren<Campfire>(true);
        // Measures from the Campfire component when there is one, otherwise from the campfire
        // root.
        Vector3 at = campfire != null ? campfire.transform.position : campfireRoot.transform.position;
        BerryBush nearest = null;
        float range = CampfireBushRange;
        foreach (BerryBush bush in segment.GetComponentsInChildren<BerryBush>(true))
        {
            if (bush.spawnMode != Spawner.SpawnMode.SinglePrefab || !GrowsTreats(bush.spawnPool)) continue;
            float distance = Vector3.Distance(bush.transform.position, at);
            // range shrinks to each closer bush, so the loop ends with the nearest one. The test
            // is strict, so the first of equally distant bushes wins, and bushes 50 units away or
            // more are never picked.
            if (distance >= range) continue;
            nearest = bush;
            range = distance;
        }
        return nearest;
    }

    /// <summary>Weighted by <see cref="TreatDefinition.SpawnWeight"/>.</summary>
    private static (TreatDefinition Def, Item Item) PickTreat()
    {
        // For example, weights 3 and 1 give a total of 4. Because the integer upper bound is
        // exclusive, rolls 0 to 2 pick the first treat and 3 picks the second.
        int total = s_registered.Sum(r => r.Def.SpawnWeight);
        int roll = UnityEngine.Random.Range(0, total);
        foreach ((TreatDefinition def, Item item) in s_registered)
        {
            roll -= def.SpawnWeight;
            if (roll < 0) return (def, item);
        }
        return s_registered[^1];
    }

    /// <summary>
    /// The campfire's own bush always grows its berries, so its treats are always there
    /// (<see cref="IsCampfireBush"/>).
    /// </summary>
    [HarmonyPatch(typeof(Spawner), "TrySpawnItems")]
    private static class BushChancePatch
    {
        /// <summary>
        /// Runs before the spawner rolls its chance. The value is written on the instance itself,
        /// so it stays at 1 for later calls.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Spawner __instance)
        {
            if (__instance is BerryBush bush && IsCampfireBush(bush))
                __instance.baseSpawnChance = 1f;
        }
    }

    [HarmonyPatch(typeof(BerryBush), "SpawnItems")]
    private static class BushPatch
    {
        // Each bush in a row without treats raises the next bush's chance by this much.
        private const float ChanceStep = 0.3f;
        /// <summary>
        /// Per-map tallies of bushes seen, bushes given treats and treats placed, plus the current
        /// run of bushes without treats, which raises the chance.
        /// </summary>
        private static int s_bushes, s_treatBushes, s_treats, s_sinceTreat;
        private static string s_map = "";

        [HarmonyPostfix]
        private static void Postfix(BerryBush __instance, List<PhotonView> __result)
        {
            // Only the master client swaps berries, and only on a bush that produced berries,
            // spawns a single prefab and belongs to a treat pool.
            if (!PhotonNetwork.IsMasterClient || __result == null || __result.Count == 0
                || !Plugin.TreatsGrow.Value || __instance.spawnMode != Spawner.SpawnMode.SinglePrefab
                || !GrowsTreats(__instance.spawnPool) || s_registered.Count == 0)
                return;

            // The counts are per map.
            string map = SceneManager.GetActiveScene().name;
            // The tallies reset whenever the active scene's name changes.
            if (map != s_map)
            {
                s_map = map;
                s_sinceTreat = s_treats = s_treatBushes = s_bushes = 0;
            }
            s_bushes++;
            bool campfire = IsCampfireBush(__instance);
            // The chance is 0.3 times (misses + 1): 0.3, 0.6, 0.9, then 1.2, which always passes.
            // So at most three bushes in a row go without treats. The campfire bush skips the roll
            // and does not count as a miss.
            if (!campfire && UnityEngine.Random.value >= ChanceStep * (s_sinceTreat + 1))
            { s_sinceTreat++; return; }
            // The run resets before the mod check, so a bush skipped for that reason still resets
            // the run.
            s_sinceTreat = 0;

            if (!PigNetwork.EveryoneHasSameMod())
            {
                Plugin.Verbose("Treats: a bush keeps its berries (someone in the lobby lacks the mod)");
                return;
            }

            (TreatDefinition def, Item item) = PickTreat();
            // One kind of treat is used per bush.
            int treats = TreatsOnBush(__result.Count, campfire);
            // Ordering the indices by random keys and taking the first treats of them picks which
            // berries are replaced.
            var replaced = Enumerable.Range(0, __result.Count)
                .OrderBy(_ => UnityEngine.Random.value).Take(treats).ToList();
            foreach (int i in replaced)
            {
                PhotonView berry = __result[i];
                if (berry == null) continue;

                Vector3 position = berry.transform.position;
                Quaternion rotation = berry.transform.rotation;
                // In place of the berry, held still on the bush like it.
                PhotonNetwork.Destroy(berry.gameObject);
                GameObject spawn = PhotonNetwork.InstantiateItemRoom(item.name, position, rotation, true);
                PhotonView view = spawn.GetComponent<PhotonView>();
                // AllBuffered stores the RPC, so players who join later also get the treat
                // kinematic at that pose.
                view.RPC("SetKinematicRPC", RpcTarget.AllBuffered, new object[] { true, position, rotation });
                // Writing the new view back into __result hands the caller the treat instead of
                // the destroyed berry.
                __result[i] = view;
            }

            s_treatBushes++;
            s_treats += treats;
            Plugin.Log.LogInfo($"Treats: {treats} {def.Folder} among {__result.Count} berries on " +
                $"a {__instance.spawnPool} bush{(campfire ? " by the campfire" : "")} " +
                $"({s_treatBushes} of {s_bushes} bushes on this map so far, {s_treats} treats)");
        }

        /// <summary>
        /// One to three treats, at least two by the campfire. A bush away from the
        /// campfire keeps at least one berry.
        /// </summary>
        private static int TreatsOnBush(int berries, bool byCampfire)
        {
            float roll = UnityEngine.Random.value;
            // A roll below 0.3 gives 1 treat, below 0.8 gives 2, and otherwise 3, which is 30, 50
            // and 20 percent.
            int treats = roll < 0.3f ? 1 : roll < 0.8f ? 2 : 3;
            if (byCampfire) treats = Mathf.Max(treats, 2);
            // For example, a roll of 3 on a bush of 3 berries away from the campfire gives min(3,
            // 2) = 2. By the campfire with a single berry, the clamp gives 1.
            if (berries >= 2) treats = Mathf.Min(treats, berries - (byCampfire ? 0 : 1));
            return Mathf.Clamp(treats, 1, berries);
        }
    }

    /// <summary>
    /// A random pick that resolves to one of ours is swapped for its source item if the lobby has
    /// anyone without the mod.
    /// </summary>
    [HarmonyPatch(typeof(LootData), nameof(LootData.GetRandomItem))]
    private static class SpawnPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref GameObject __result)
        {
            // A pick that is not a treat passes through untouched.
            if (__result == null || !__result.TryGetComponent(out Item item) || !TryGet(item, out TreatDefinition def))
                return;

            if (PigNetwork.EveryoneHasSameMod())
                return;

            // If the source item cannot be found, the treat is kept.
            Item source = FindItem(SingletonAsset<ItemDatabase>.Instance, def.Source);
            if (source == null)
                return;
            Plugin.Verbose($"Treats: {item.name} replaced by {source.name} (someone in the lobby lacks the mod)");
            // Clients without the mod could not spawn a treat id, so the treat's source item's
            // prefab is returned instead.
            __result = source.gameObject;
        }
    }

    /// <summary>Reapplies a treat's stats whenever it is cooked.</summary>
    [HarmonyPatch(typeof(ItemCooking), "UpdateCookedBehavior")]
    private static class CookingPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemCooking __instance)
        {
            // timesCookedLocal is passed as the cooked level, so each further cook reads the stats
            // for the next level.
            if (!__instance.TryGetComponent(out Item item) || !TreatItems.TryGet(item, out TreatDefinition def)) return;
            ApplyStats(__instance.gameObject, def, __instance.timesCookedLocal);
        }
    }
}
