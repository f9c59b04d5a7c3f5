// Stand-in for Unity's renderers and lights (UnityEngine.Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer, LODGroup, Light, RenderSettings; the engine cannot be had here): they hold their settings, nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
    }

    public enum SkinQuality
    {
        Auto = 0,
        Bone4 = 4,
    }

    /// <summary>
    /// Only two of Unity's light types exist in this stub, while Unity also has Spot, whose value
    /// is 0, and area types.
    /// </summary>
    public enum LightType
    {
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
    }

    public class Renderer : Component
    {
        // Arrays and blocks are replaced, never changed in place, so a cloned renderer shares nothing mutable.
        Material[] _materials = Array.Empty<Material>();
        bool[] _instanced = Array.Empty<bool>();
        MaterialPropertyBlock _block;
        bool _enabled = true;
        ShadowCastingMode _shadowCastingMode = ShadowCastingMode.On;

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public ShadowCastingMode shadowCastingMode
        {
            get => _shadowCastingMode;
            set => _shadowCastingMode = value;
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length <= 1) sharedMaterials = new[] { value };
                else
                {
                    var copy = (Material[])_materials.Clone();
                    copy[0] = value;
                    sharedMaterials = copy;
                }
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set
            {
                _materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
                _instanced = new bool[_materials.Length];
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty)
            {
                _block = null;
                return;
            }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            _block = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            if (_block != null) properties.CopyFrom(_block);
            else properties.Clear();
        }

        // The box the renderer's geometry spans in its own space; an empty box without any.
        public virtual Bounds localBounds
        {
            get => new Bounds(Vector3.zero, Vector3.zero);
            // In this stub the assigned value is ignored. In Unity, setting localBounds overrides
            // the bounds the renderer would otherwise compute.
            set { }
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds localBounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
            // Assignment is ignored here, so a MeshRenderer always reports its mesh's bounds. In
            // Unity a value set here overrides them.
            set { }
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;

        public Mesh sharedMesh
        {
            get => _mesh;
            set => _mesh = value;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh _mesh;
        Transform[] _bones = Array.Empty<Transform>();
        Transform _rootBone;
        Bounds _localBounds;
        bool _boundsSet;
        SkinQuality _quality = SkinQuality.Auto;
        bool _updateWhenOffscreen;

        public Mesh sharedMesh
        {
            get => _mesh;
            set => _mesh = value;
        }

        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value != null ? (Transform[])value.Clone() : Array.Empty<Transform>();
        }

        public Transform rootBone
        {
            get => _rootBone;
            set => _rootBone = value;
        }

        public SkinQuality quality
        {
            get => _quality;
            set => _quality = value;
        }

        public bool updateWhenOffscreen
        {
            get => _updateWhenOffscreen;
            set => _updateWhenOffscreen = value;
        }

        // In the root bone's space; the mesh's own bounds until set.
        public override Bounds localBounds
        {
            get => _boundsSet ? _localBounds : (_mesh != null ? _mesh.bounds : new Bounds(Vector3.zero, Vector3.zero));
            set
            {
                _localBounds = value;
                _boundsSet = true;
            }
        }
    }

    /// <summary>
    /// This stub has an empty body. Unity's LODGroup keeps LOD levels and their renderers, set
    /// through SetLODs, and none of that exists here.
    /// </summary>
    public sealed class LODGroup : Component
    {
    }

    public sealed class Light : Behaviour
    {
        LightType _type = LightType.Point;
        float _intensity = 1f;
        Color _color = Color.white;
        LightShadows _shadows = LightShadows.None;

        public LightType type
        {
            get => _type;
            set => _type = value;
        }

        public float intensity
        {
            get => _intensity;
            set => _intensity = value;
        }

        public Color color
        {
            get => _color;
            set => _color = value;
        }

        public LightShadows shadows
        {
            get => _shadows;
            set => _shadows = value;
        }
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }
}
