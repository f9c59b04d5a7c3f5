// Stand-in for Unity's UnityEngine.Material, MaterialPropertyBlock and Shader (the engine cannot be had here): properties are held by name, nothing is shaded.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();

        // The properties this shader declares: the ones materials using it have been given.
        readonly List<(string name, ShaderPropertyType type)> _properties = new List<(string, ShaderPropertyType)>();

        Shader(string shaderName)
        {
            name = shaderName;
        }

        public int renderQueue { get; } = 2000;

        // There is no shader library here: every name finds a shader (the same one each time).
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!s_byName.TryGetValue(name, out var shader) || shader == null)
                s_byName[name] = shader = new Shader(name);
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_ids)
                foreach (var pair in s_ids)
                    if (pair.Value == id) return pair.Key;
            return null;
        }

        internal void Declare(string property, ShaderPropertyType type)
        {
            if (_properties.FindIndex(p => p.name == property) < 0) _properties.Add((property, type));
        }

        public int GetPropertyCount() => _properties.Count;
        public string GetPropertyName(int propertyIndex) => _properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].type;
        public int FindPropertyIndex(string propertyName) => _properties.FindIndex(p => p.name == propertyName);
        public Vector4 GetPropertyDefaultVectorValue(int propertyIndex) => Vector4.zero;
        public float GetPropertyDefaultFloatValue(int propertyIndex) => 0f;
    }

    public class Material : Object
    {
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int ColorId = Shader.PropertyToID("_Color");

        // Plain dictionaries keyed by Shader.PropertyToID, so Instantiate gives a copy its own.
        internal Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        internal Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        HashSet<string> _keywords = new HashSet<string>();
        Dictionary<string, string> _tags = new Dictionary<string, string>();
        Shader _shader;
        int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            _shader = source._shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            _tags = new Dictionary<string, string>(source._tags);
            _renderQueue = source._renderQueue;
        }

        public Shader shader
        {
            get => _shader;
            set
            {
                if (value == null) return;
                _shader = value;
                foreach (var id in Floats.Keys) Declare(id, ShaderPropertyType.Float);
                foreach (var id in Vectors.Keys) Declare(id, ShaderPropertyType.Vector);
                foreach (var id in Textures.Keys) Declare(id, ShaderPropertyType.Texture);
            }
        }

        // -1 means "the shader's queue", as in Unity.
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : (_shader != null ? _shader.renderQueue : 2000);
            set => _renderQueue = value;
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTexId);
            set => SetTexture(MainTexId, value);
        }

        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        public string[] shaderKeywords
        {
            get => new List<string>(_keywords).ToArray();
            set => _keywords = value != null ? new HashSet<string>(value) : new HashSet<string>();
        }

        void Declare(int id, ShaderPropertyType type)
        {
            var n = Shader.IdToName(id);
            if (n != null && _shader != null) _shader.Declare(n, type);
        }

        // A shader found by name here has no fixed property list, so it takes every property.
        public bool HasProperty(string name) => _shader != null && name != null;
        public bool HasProperty(int nameID) => _shader != null;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value)
        {
            Floats[nameID] = value;
            Declare(nameID, ShaderPropertyType.Float);
        }
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Floats.TryGetValue(nameID, out var f) ? f : 0f;

        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value)
        {
            Vectors[nameID] = value;
            Declare(nameID, ShaderPropertyType.Color);
        }
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Vectors.TryGetValue(nameID, out var v) ? (Color)v : default;

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value)
        {
            Vectors[nameID] = value;
            Declare(nameID, ShaderPropertyType.Vector);
        }
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Vectors.TryGetValue(nameID, out var v) ? v : Vector4.zero;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value)
        {
            Textures[nameID] = value;
            Declare(nameID, ShaderPropertyType.Texture);
        }
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Textures.TryGetValue(nameID, out var t) ? t : null;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) _tags.Remove(tag);
            else _tags[tag] = val;
        }

        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) =>
            _tags.TryGetValue(tag, out var v) ? v : defaultValue;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            Floats = new Dictionary<int, float>(mat.Floats);
            Vectors = new Dictionary<int, Vector4>(mat.Vectors);
            Textures = new Dictionary<int, Texture>(mat.Textures);
            _keywords = new HashSet<string>(mat._keywords);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        internal Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();

        public bool isEmpty => Floats.Count == 0 && Vectors.Count == 0 && Textures.Count == 0;

        public void Clear()
        {
            Floats.Clear();
            Vectors.Clear();
            Textures.Clear();
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Floats = new Dictionary<int, float>(other.Floats);
            Vectors = new Dictionary<int, Vector4>(other.Vectors);
            Textures = new Dictionary<int, Texture>(other.Textures);
        }

        public void SetFloat(string name, float value) => Floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => Floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Floats.TryGetValue(nameID, out var f) ? f : 0f;

        public void SetVector(string name, Vector4 value) => Vectors[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => Vectors[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Vectors.TryGetValue(nameID, out var v) ? v : Vector4.zero;

        public void SetColor(string name, Color value) => Vectors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => Vectors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Vectors.TryGetValue(nameID, out var v) ? (Color)v : default;

        public void SetTexture(string name, Texture value) => Textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => Textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Textures.TryGetValue(nameID, out var t) ? t : null;

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => Floats.ContainsKey(nameID) || Vectors.ContainsKey(nameID) || Textures.ContainsKey(nameID);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5,
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10,
    }
}
