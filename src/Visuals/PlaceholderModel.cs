using GuineaPigsAndTreats.Pigs;
using UnityEngine;

namespace GuineaPigsAndTreats.Visuals;

/// <summary>
/// The stand-in creature when no model is available: boxes in the creature's colours — body and
/// head boxes, muzzle, pink nose, dark eyes, two ear boxes, tiny feet, and a patch box over the
/// rear of the body. The pivot, highlight and reactions around it are the same as for a model.
/// </summary>
internal static class PlaceholderModel
{
    public static void Build(Transform pivot, PigDefinition def)
    {
        var pink = new Color(0.95f, 0.66f, 0.66f);
        var dark = new Color(0.04f, 0.04f, 0.04f);

        // Body box with head, muzzle and nose in front.
        Part(pivot, "Body", def.Fur, new Vector3(0f, 0.085f, -0.02f), new Vector3(0.20f, 0.15f, 0.30f));
        Part(pivot, "Head", def.Fur, new Vector3(0f, 0.100f, 0.130f), new Vector3(0.150f, 0.130f, 0.150f));
        Part(pivot, "Muzzle", def.Fur, new Vector3(0f, 0.080f, 0.195f), new Vector3(0.090f, 0.070f, 0.070f));
        Part(pivot, "Nose", pink, new Vector3(0f, 0.095f, 0.228f), new Vector3(0.025f, 0.018f, 0.015f));

        // -1 and +1 mirror each paired part across the x axis.
        foreach (var side in new[] { -1f, 1f })
        {
            Part(pivot, "Eye", dark, new Vector3(side * 0.072f, 0.125f, 0.168f), new Vector3(0.032f, 0.032f, 0.032f));
            var ear = Part(pivot, "Ear", def.Ears, new Vector3(side * 0.068f, 0.168f, 0.105f), new Vector3(0.014f, 0.05f, 0.045f));
            // -side gives the two ears opposite 40° tilts, so each leans away from the head.
            ear.localRotation = Quaternion.Euler(0f, 0f, -side * 40f); // folded out a little
            Part(pivot, "FrontFoot", pink, new Vector3(side * 0.060f, 0.010f, 0.090f), new Vector3(0.040f, 0.020f, 0.050f));
            Part(pivot, "HindFoot", pink, new Vector3(side * 0.065f, 0.010f, -0.110f), new Vector3(0.045f, 0.020f, 0.060f));
        }

        // The patch: a slightly wider box over the rear of the body, in the patch colour.
        Part(pivot, "Patch", def.Patch, new Vector3(0f, 0.095f, -0.090f), new Vector3(0.205f, 0.140f, 0.170f));
    }

    private static Transform Part(Transform pivot, string name, Color color, Vector3 position, Vector3 scale)
    {
        // All parts share the cached material for their colour.
        var t = PeakMaterials.Primitive(PrimitiveType.Cube, pivot, color, name).transform;
        t.localPosition = position;
        t.localScale = scale;
        return t;
    }
}
