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

        /// <summary>
        /// Fixed at 2000 for every shader in this stub, whereas Unity reports the queue the shader
        /// itself declares.
        /// </summary>
        public int renderQueue { get; } = 2000;

        // There is no shader library here: every name finds a shader (the same one each time).
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!s_byName.TryGetValue(name, out var shader) || shader == null)
                s_byName[name] = shader = new Shader(name);
            return shader;
        }

        /// <summary>
        /// Ids are handed out as 1, 2, 3 and so on, in the order names are first asked for, whereas
        /// Unity's ids are numbers of its own; the same name still always maps to the same id.
        /// </summary>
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
        /// <summary>
        /// Both defaults are always zero in this stub, whereas Unity returns the default value
        /// declared in the shader source.
        /// </summary>
        public Vector4 GetPropertyDefaultVectorValue(int propertyIndex) => Vector4.zero;
        public float GetPropertyDefaultFloatValue(int propertyIndex) => 0f;
    }

    public class Material : Object
    {
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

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

        void Declare(int id, ShaderPropertyType type)
        {
            var n = Shader.IdToName(id);
            if (n != null && _shader != null) _shader.Declare(n, type);
        }
        /// <summary>
        /// True for every id once a shader is set, whereas Unity answers whether that shader
        /// actually has the named property.
        /// </summary>
        public bool HasProperty(int nameID) => _shader != null;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value)
        {
            Floats[nameID] = value;
            Declare(nameID, ShaderPropertyType.Float);
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value)
        {
            Vectors[nameID] = value;
            Declare(nameID, ShaderPropertyType.Color);
        }
        public void SetTexture(int nameID, Texture value)
        {
            Textures[nameID] = value;
            Declare(nameID, ShaderPropertyType.Texture);
        }
        public Texture GetTexture(int nameID) => Textures.TryGetValue(nameID, out var t) ? t : null;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) _tags.Remove(tag);
            else _tags[tag] = val;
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
        public void SetFloat(int nameID, float value) => Floats[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => Vectors[nameID] = value;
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
    }

    public enum BlendMode
    {
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10,
    }
}
