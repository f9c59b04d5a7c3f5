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
        Quad = 5,
    }

    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4,
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3,
        Disc = 4,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public class Renderer : Component
    {
        // Arrays and blocks are replaced, never changed in place, so a cloned renderer shares nothing mutable.
        Material[] _materials = Array.Empty<Material>();
        bool[] _instanced = Array.Empty<bool>();
        MaterialPropertyBlock _block;
        bool _enabled = true;
        ShadowCastingMode _shadowCastingMode = ShadowCastingMode.On;
        bool _receiveShadows = true;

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

        public bool receiveShadows
        {
            get => _receiveShadows;
            set => _receiveShadows = value;
        }

        public bool isVisible => false; // nothing is drawn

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

        // As in Unity, reading material(s) gives this renderer its own copies of the shared ones.
        public Material material
        {
            get
            {
                if (_materials.Length == 0) return null;
                Instance(0);
                return _materials[0];
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++) Instance(i);
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        void Instance(int i)
        {
            if (_instanced[i] || _materials[i] == null) return;
            var copy = (Material[])_materials.Clone();
            var flags = (bool[])_instanced.Clone();
            copy[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
            flags[i] = true;
            _materials = copy;
            _instanced = flags;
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

        public bool HasPropertyBlock() => _block != null;

        // The box the renderer's geometry spans in its own space; an empty box without any.
        public virtual Bounds localBounds
        {
            get => new Bounds(Vector3.zero, Vector3.zero);
            set { }
        }

        protected virtual Transform BoundsSpace => transform;

        // World-space box around the local box's eight corners.
        public Bounds bounds
        {
            get
            {
                var local = localBounds;
                var space = BoundsSpace;
                Vector3 c = local.center, e = local.extents;
                Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
                for (int i = 0; i < 8; i++)
                {
                    var p = space.TransformPoint(new Vector3(
                        c.x + ((i & 1) != 0 ? e.x : -e.x),
                        c.y + ((i & 2) != 0 ? e.y : -e.y),
                        c.z + ((i & 4) != 0 ? e.z : -e.z)));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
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

        public Mesh mesh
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

        protected override Transform BoundsSpace => _rootBone != null ? _rootBone : transform;
    }

    public sealed class LODGroup : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }
    }

    public sealed class Light : Behaviour
    {
        LightType _type = LightType.Point;
        float _intensity = 1f;
        float _range = 10f;
        float _spotAngle = 30f;
        Color _color = Color.white;
        LightShadows _shadows = LightShadows.None;
        float _shadowStrength = 1f;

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

        public float range
        {
            get => _range;
            set => _range = value;
        }

        public float spotAngle
        {
            get => _spotAngle;
            set => _spotAngle = value;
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

        public float shadowStrength
        {
            get => _shadowStrength;
            set => _shadowStrength = value;
        }
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }
}
