/*
 * Creates materials on the game's W/Peak_Standard shader, plus collider-free primitive meshes that
 * use them. GetShader resolves the shader once and caches it, falling back to URP Lit and then
 * Standard. Solid fills a 4x4 texture with one colour, hands it to Textured and caches the result
 * by colour and rounded smoothness. Primitive gives a new primitive that shared cached material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// ReSharper disable CheckNamespaceInFIleScopedNamespace
namespace GuineaPigsAndTreats.Visuals
{
    internal static class PeakMaterials
    {
        private const string PeakShaderName = "W/Peak_Standard";
        private static readonly int BaseTexture    = Shader.PropertyToID("_BaseTexture");
        private static readonly int Tint           = Shader.PropertyToID("_Tint");
        private static readonly int BaseTexAmount  = Shader.PropertyToID("_BaseTexAmount");
        private static readonly int BaseSmooth     = Shader.PropertyToID("_BaseSmooth");

        /// <summary>
        /// The key is the colour with its alpha replaced by the rounded smoothness, so colours that
        /// differ only in alpha share one material.
        /// </summary>
        private static readonly Dictionary<Color, Material> s_byColor = new Dictionary<Color, Material>();

        private static Shader s_shader;
        /// <summary>
        /// Keeps the property dump to the first successful lookup of the game shader.
        /// </summary>
        private static bool s_loggedShader;
        
        private static Shader GetShader()
        {
            if (s_shader != null)
            {
                return s_shader;
            }

            s_shader = Shader.Find(PeakShaderName);
            // A fallback shader is cached as well, so W/Peak_Standard is not searched for again.
            if (s_shader == null)
            {
                Plugin.Log.LogWarning($"Shader {PeakShaderName} not found, falling back to URP Lit.");
                s_shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            }
            else if (!s_loggedShader)
            {
                s_loggedShader = true;
                LogShaderProperties(s_shader);
            }

            return s_shader;
        }

        // A plain one-colour material - pigs, carriers and trinkets are tinted, which needs
        // BaseTexAmount > 0 and Tint = white in the W/Peak_Standard shader.
        public static Material Solid(Color color, float smoothness = 0.2f)
        {
            // smoothness rounded to two places, so nearly equal values share one material
            var key = new Color(color.r, color.g, color.b, Mathf.Round(smoothness * 100f) / 100f);
            // A destroyed Unity object compares equal to null, so a destroyed cached material is
            // rebuilt and its entry replaced. For example, smoothness 0.204 rounds to 0.2 and
            // reuses the 0.2 material.
            if (s_byColor.TryGetValue(key, out Material existing) && existing != null)
            {
                return existing;
            }

            // The name carries the RGB hex of the colour, for example GuineaPig_FF8800.
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "GuineaPig_" + ColorUtility.ToHtmlStringRGB(color) };
            var pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }

            texture.SetPixels(pixels);
            texture.Apply();

            Material material = Textured(texture, smoothness, texture.name);
            s_byColor[key] = material;
            return material;
        }

        public static Material Textured(Texture2D texture, float smoothness, string name)
        {
            var material = new Material(GetShader()) { name = name };
            // Each property is set only if the shader has it, so the URP Lit or Standard fallbacks
            // get only the texture, without errors.
            if (material.HasProperty(BaseTexture))
            {
                material.SetTexture(BaseTexture, texture);
            }

            if (material.HasProperty(BaseTexAmount))
            {
                material.SetFloat(BaseTexAmount, 1f);
            }

            if (material.HasProperty(Tint))
            {
                material.SetColor(Tint, Color.white);
            }

            if (material.HasProperty(BaseSmooth))
            {
                // The clamp keeps smoothness in 0 to 1, while the cache key stores the unclamped
                // rounded value.
                material.SetFloat(BaseSmooth, Mathf.Clamp01(smoothness));
            }

            // Also fills the shader's main texture slot, which is how the fallback shaders receive
            // the colour.
            material.mainTexture = texture;
            return material;
        }

        private static void LogShaderProperties(Shader shader)
        {
            // Returns early unless VerboseLogging is on. The caller marks the dump as done either
            // way, so turning verbose on later in the session does not produce it.
            if (!Plugin.VerboseLogging.Value)
            {
                return;
            }

            var properties = new List<string>();
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                // Colours and vectors log their default vector, floats and ranges their default to
                // three decimals, and textures and other types log nothing.
                string value = shader.GetPropertyType(i) switch
                               {
                                   ShaderPropertyType.Color or ShaderPropertyType.Vector => shader.GetPropertyDefaultVectorValue(i).ToString(),
                                   ShaderPropertyType.Float or ShaderPropertyType.Range  => shader.GetPropertyDefaultFloatValue(i).ToString("0.###"),
                                   _                                                     => "",
                               };
                properties.Add($"{shader.GetPropertyName(i)}:{shader.GetPropertyType(i)}={value}");
            }

            Plugin.Log.LogInfo(shader.name + " properties: " + string.Join(", ", properties));
        }

        // A primitive mesh with the renderer material assigned directly (mutating the
        // shared material would alter every cube/sphere in the scene).
        public static GameObject Primitive(PrimitiveType type, Transform parent, Color color, string name)
        {
            var part = GameObject.CreatePrimitive(type);
            part.name = name;
            // DestroyImmediate removes the collider at once, so the part never takes part in
            // physics or raycasts.
            Object.DestroyImmediate(part.GetComponent<Collider>());
            // worldPositionStays false keeps the primitive's local position, rotation and scale
            // relative to the parent.
            part.transform.SetParent(parent, false);

            var renderer = part.GetComponent<MeshRenderer>();
            // This is the shared cached material with the default smoothness of 0.2. Changing it
            // would recolour every part made with the same colour.
            renderer.sharedMaterial = Solid(color);
            renderer.shadowCastingMode = ShadowCastingMode.On;
            return part;
        }
    }
}
