using GuineaPigsAndTreats.Pigs;
using UnityEngine;
using static GuineaPigsAndTreats.Visuals.PeakMaterials;

namespace GuineaPigsAndTreats.Visuals;

/// <summary>Primitive pig body - used when the rigged model fails to load.</summary>
internal static class PlaceholderModel
{
    public static void Build(Transform pivot, PigDefinition def)
    {
        var pink = new Color(0.95f, 0.66f, 0.66f);
        var dark = new Color(0.04f, 0.04f, 0.04f);

        Part(pivot, "Body", def.Fur, new Vector3(0f, 0.085f, -0.02f), new Vector3(0.2f, 0.15f, 0.3f));
        Part(pivot, "Head", def.Fur, new Vector3(0f, 0.1f, 0.13f), new Vector3(0.15f, 0.13f, 0.15f));
        Part(pivot, "Muzzle", def.Fur, new Vector3(0f, 0.08f, 0.195f), new Vector3(0.09f, 0.07f, 0.07f));
        Part(pivot, "Nose", pink, new Vector3(0f, 0.095f, 0.228f), new Vector3(0.025f, 0.018f, 0.015f));
        // Each paired part is placed once per side, with x multiplied by -1 or 1. The ear roll
        // flips sign the same way, so both ears mirror each other.
        foreach (var side in new[] { -1f, 1f })
        {
            Part(pivot, "Eye", dark, new Vector3(side * 0.072f, 0.125f, 0.168f), Vector3.one * 0.032f);
            var ear = Part(pivot, "Ear", def.Ears, new Vector3(side * 0.068f, 0.168f, 0.105f), new Vector3(0.014f, 0.05f, 0.045f));
            ear.localRotation = Quaternion.Euler(0f, 0f, -side * 40f);
            Part(pivot, "FrontFoot", pink, new Vector3(side * 0.06f, 0.01f, 0.09f), new Vector3(0.04f, 0.02f, 0.05f));
            Part(pivot, "HindFoot", pink, new Vector3(side * 0.065f, 0.01f, -0.11f), new Vector3(0.045f, 0.02f, 0.06f));
        }
        // The patch is slightly wider than the body (0.205 against 0.2), so it shows over the
        // body's rear half.
        Part(pivot, "Patch", def.Patch, new Vector3(0f, 0.095f, -0.09f), new Vector3(0.205f, 0.14f, 0.17f));
    }

    /// <summary>
    /// Returns the part's transform so callers can adjust it further, as the ears do with their
    /// rotation.
    /// </summary>
    static Transform Part(Transform pivot, string name, Color color, Vector3 position, Vector3 scale)
    {
        var part = Primitive(PrimitiveType.Sphere, pivot, color, name).transform;
        part.localPosition = position;
        part.localScale = scale;
        return part;
    }
}
