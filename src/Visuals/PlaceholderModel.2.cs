using GuineaPigsAndTreats.Pigs;
using UnityEngine;

namespace GuineaPigsAndTreats.Visuals
{
    /// <summary>
    /// A guinea-pig-shaped assembly of sphere primitives, used when no rigged model is available.
    /// </summary>
    internal static class PlaceholderModel
    {
        /// <summary>Parts are built on the pivot, facing +z, feet near y = 0.</summary>
        public static void Build(Transform pivot, PigDefinition def)
        {
            var nose = new Color(0.95f, 0.66f, 0.66f);
            var eye = new Color(0.04f, 0.04f, 0.04f);

            Part(pivot, "Body", def.Fur, new Vector3(0f, 0.085f, -0.02f), new Vector3(0.2f, 0.15f, 0.3f));
            Part(pivot, "Head", def.Fur, new Vector3(0f, 0.1f, 0.13f), new Vector3(0.15f, 0.13f, 0.15f));
            Part(pivot, "Muzzle", def.Fur, new Vector3(0f, 0.08f, 0.195f), new Vector3(0.09f, 0.07f, 0.07f));
            Part(pivot, "Nose", nose, new Vector3(0f, 0.095f, 0.228f), new Vector3(0.025f, 0.018f, 0.015f));
            // Side -1 and 1 mirror each paired part across x.
            foreach (float side in new[] { -1f, 1f })
            {
                Part(pivot, "Eye", eye, new Vector3(side * 0.072f, 0.125f, 0.168f), Vector3.one * 0.032f);
                Transform ear = Part(pivot, "Ear", def.Ears,
                    new Vector3(side * 0.068f, 0.168f, 0.105f), new Vector3(0.014f, 0.05f, 0.045f));
                // The -side factor rolls each ear outward, in opposite directions on the two
                // sides.
                ear.localRotation = Quaternion.Euler(0f, 0f, -side * 40f);
                Part(pivot, "FrontFoot", nose, new Vector3(side * 0.06f, 0.01f, 0.09f), new Vector3(0.04f, 0.02f, 0.05f));
                Part(pivot, "HindFoot", nose, new Vector3(side * 0.065f, 0.01f, -0.11f), new Vector3(0.045f, 0.02f, 0.06f));
            }
            // Slightly wider than the body (0.205 against 0.2), so this overlapping sphere shows
            // over the rear of the body.
            Part(pivot, "Patch", def.Patch, new Vector3(0f, 0.095f, -0.09f), new Vector3(0.205f, 0.14f, 0.17f));
        }

        private static Transform Part(Transform pivot, string name, Color color, Vector3 position, Vector3 scale)
        {
            GameObject go = PeakMaterials.Primitive(PrimitiveType.Sphere, pivot, color, name);
            Transform t = go.transform;
            // Position and scale are set after creation, in the pivot's local space.
            t.localPosition = position;
            t.localScale = scale;
            return t;
        }
    }
}
