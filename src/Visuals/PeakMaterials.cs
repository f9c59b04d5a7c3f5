/*
 * Builds materials for PEAK's own shader and caches them in static state. Solid fills a 4×4
 * texture with one colour and passes it to Textured. Textured finds the shader once through
 * GetShader, then sets only the properties that shader actually has. Primitive uses Solid to
 * colour collider-less primitives, so every shape with the same colour and smoothness shares one
 * material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GuineaPigsAndTreats.Visuals;

/// <summary>Builds materials that look like the rest of PEAK: a base texture with a white tint
/// through the W/Peak_Standard shader, plus a smoothness value. A flat colour becomes a small
/// uniform base texture at that colour.</summary>
internal static class PeakMaterials
{
    private const string PeakShaderName = "W/Peak_Standard";
    /// <summary>
    /// Cached after the first lookup. If every Shader.Find fails, this stays null and the next call
    /// searches again.
    /// </summary>
    private static Shader? s_shader;
    private static bool s_loggedShader;
    private static readonly int BaseTexture = Shader.PropertyToID("_BaseTexture");
    private static readonly int Tint = Shader.PropertyToID("_Tint");
    private static readonly int BaseTexAmount = Shader.PropertyToID("_BaseTexAmount");
    private static readonly int BaseSmooth = Shader.PropertyToID("_BaseSmooth");

    /// <summary>
    /// Key is the RGB colour plus the smoothness rounded to two places, stored in the alpha slot,
    /// plus the colour space. The input alpha is ignored. For example, smoothness 0.204 and 0.2
    /// share one entry. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<(Color color, bool linear), Material> s_byColor = [];

    private static Shader GetShader()
    {
        if (s_shader != null)
        {
            return s_shader;
        }
        s_shader = Shader.Find(PeakShaderName);
        if (s_shader == null)
        {
            Plugin.Log.LogWarning($"Shader {PeakShaderName} not found, falling back to URP Lit.");
            // The fallback path never sets s_loggedShader, so the property list is only logged for
            // the game's shader.
            s_shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        }
        else if (!s_loggedShader)
        {
            s_loggedShader = true;
            LogShaderProperties(s_shader);
        }
        return s_shader!;
    }

    /// <summary>A solid RGB colour, as a 4×4 base texture tinted white.</summary>
    public static Material Solid(Color color, float smoothness = 0.2f, bool linear = false)
    {
        // Cached per colour, rounded smoothness and colour space, so repeated calls reuse one material.
        var key = (new Color(color.r, color.g, color.b, Mathf.Round(smoothness * 100f) / 100f), linear);
        // The cached != null check uses Unity's null rule, so a material destroyed elsewhere is
        // rebuilt rather than returned.
        if (s_byColor.TryGetValue(key, out var cached) && cached != null)
        {
            return cached;
        }
        // The linear flag tells Unity to read the pixel values as linear rather than sRGB. Mipmaps
        // are off because the texture is uniform.
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear)
        {
            name = $"GuineaPig_{ColorUtility.ToHtmlStringRGB(color)}",
        };
        var pixels = new Color[16];
        for (var i = 0; i < pixels.Length; i++)
        {
            pixels[i] = color;
        }
        texture.SetPixels(pixels);
        texture.Apply();
        var material = Textured(texture, smoothness, texture.name);
        s_byColor[key] = material;
        return material;
    }

    /// <summary>A material around the given base texture.</summary>
    public static Material Textured(Texture2D texture, float smoothness, string name)
    {
        var material = new Material(GetShader()) { name = name };
        // Each HasProperty guard lets the same code run on a fallback shader that lacks these
        // properties.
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
            material.SetFloat(BaseSmooth, Mathf.Clamp01(smoothness));
        }
        // Also set through mainTexture, so a shader that only exposes its main texture slot still
        // shows the colour.
        material.mainTexture = texture;
        return material;
    }

    /// <summary>
    /// Swaps the texture on an existing material in the same two slots Textured fills. A material
    /// returned by Solid is shared, so changing it changes every object of that colour.
    /// </summary>
    public static void SetTexture(Material material, Texture2D texture)
    {
        if (material.HasProperty(BaseTexture))
        {
            material.SetTexture(BaseTexture, texture);
        }
        material.mainTexture = texture;
    }

    private static void LogShaderProperties(Shader shader)
    {
        if (!Plugin.VerboseLogging.Value)
        {
            return;
        }
        var lines = new List<string>();
        for (var i = 0; i < shader.GetPropertyCount(); i++)
        {
            var type = shader.GetPropertyType(i);
            // Only colour/vector and float/range properties get a default value. Texture and other
            // types print an empty value.
            var def = type == UnityEngine.Rendering.ShaderPropertyType.Color || type == UnityEngine.Rendering.ShaderPropertyType.Vector
                ? shader.GetPropertyDefaultVectorValue(i).ToString()
                : type == UnityEngine.Rendering.ShaderPropertyType.Float || type == UnityEngine.Rendering.ShaderPropertyType.Range
                    ? shader.GetPropertyDefaultFloatValue(i).ToString("0.###")
                    : "";
            lines.Add($"{shader.GetPropertyName(i)}:{shader.GetPropertyType(i)}={def}");
        }
        Plugin.Log.LogInfo($"{shader.name} properties: {string.Join(", ", lines)}");
    }

    /// <summary>A primitive without its collider, in a solid colour, casting shadows.</summary>
    public static GameObject Primitive(PrimitiveType type, Transform parent, Color color, string name)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = name;
        // DestroyImmediate removes the collider at once, not at the end of the frame, so it never
        // exists alongside the parented object.
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        var renderer = go.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = Solid(color);
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        return go;
    }
}
