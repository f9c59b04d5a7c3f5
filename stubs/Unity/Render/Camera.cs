// Stand-in for Unity's UnityEngine.Camera, UnityEngine.Rendering (RenderPipelineManager, ScriptableRenderContext, AsyncGPUReadback) and UnityEngine.Rendering.Universal (the engine cannot be had here): real projection maths; rendering only clears the target.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
    }

    public sealed class Camera : Behaviour
    {
        float _fieldOfView = 60f;
        float _near = 0.3f;
        float _far = 1000f;
        float _aspect;
        bool _aspectSet;
        Rect _rect = new Rect(0f, 0f, 1f, 1f);
        float _depth;
        int _cullingMask = -1;
        CameraClearFlags _clearFlags = CameraClearFlags.Skybox;
        Color _backgroundColor = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        RenderTexture _targetTexture;

        public Camera()
        {
            Hook();
        }

        // Every enabled camera renders once a frame, after LateUpdate, in depth order.
        static void Hook()
        {
            Engine.EndOfFrame -= RenderAll;
            Engine.EndOfFrame += RenderAll;
        }

        static void RenderAll()
        {
            foreach (var cam in allCameras.OrderBy(c => c._depth))
                if (cam != null && cam.isActiveAndEnabled) cam.Render();
        }

        // Enabled cameras on active objects, in creation order.
        public static Camera[] allCameras =>
            Array.FindAll(FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID), c => c.isActiveAndEnabled);

        public static Camera main => Array.Find(allCameras, c => c.CompareTag("MainCamera"));

        public float fieldOfView
        {
            get => _fieldOfView;
            set => _fieldOfView = Mathf.Clamp(value, 1e-5f, 179f);
        }

        public float nearClipPlane
        {
            get => _near;
            set => _near = value;
        }

        public float farClipPlane
        {
            get => _far;
            set => _far = value;
        }

        public Rect rect
        {
            get => _rect;
            set => _rect = value;
        }

        public float depth
        {
            get => _depth;
            set => _depth = value;
        }

        public CameraClearFlags clearFlags
        {
            get => _clearFlags;
            set => _clearFlags = value;
        }

        public Color backgroundColor
        {
            get => _backgroundColor;
            set => _backgroundColor = value;
        }

        public RenderTexture targetTexture
        {
            get => _targetTexture;
            set => _targetTexture = value;
        }

        // The target's size: the texture, or the screen.
        int TargetWidth => _targetTexture != null ? _targetTexture.width : Screen.width;
        int TargetHeight => _targetTexture != null ? _targetTexture.height : Screen.height;

        // The viewport rect in pixels, clipped to the target as in Unity.
        public Rect pixelRect
        {
            get
            {
                float x0 = Mathf.Clamp01(_rect.xMin), y0 = Mathf.Clamp01(_rect.yMin);
                float x1 = Mathf.Clamp01(_rect.xMax), y1 = Mathf.Clamp01(_rect.yMax);
                return new Rect(x0 * TargetWidth, y0 * TargetHeight, (x1 - x0) * TargetWidth, (y1 - y0) * TargetHeight);
            }
        }

        public int pixelWidth => Mathf.Max(1, (int)Math.Round(pixelRect.width));
        public int pixelHeight => Mathf.Max(1, (int)Math.Round(pixelRect.height));

        public float aspect
        {
            get => _aspectSet ? _aspect : (float)pixelWidth / pixelHeight;
            set
            {
                _aspect = value;
                _aspectSet = true;
            }
        }

        // A point in the camera's own frame (x right, y up, z forward), scale ignored.
        Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = ToCamera(position);
            float tanHalf = Mathf.Tan(_fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Divided by depth, as the projection does; points behind the camera come out mirrored, as in Unity.
            float w = p.z;
            float ndcX = p.x / (w * tanHalf * aspect);
            float ndcY = p.y / (w * tanHalf);
            return new Vector3(0.5f + 0.5f * ndcX, 0.5f + 0.5f * ndcY, p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }

        // Settings, transform and layer follow the other camera, as Unity's CopyFrom does.
        public void CopyFrom(Camera other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            _fieldOfView = other._fieldOfView;
            _near = other._near;
            _far = other._far;
            _aspect = other._aspect;
            _aspectSet = other._aspectSet;
            _rect = other._rect;
            _depth = other._depth;
            _cullingMask = other._cullingMask;
            _clearFlags = other._clearFlags;
            _backgroundColor = other._backgroundColor;
            _targetTexture = other._targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        // Nothing is drawn: the pipeline events fire and a solid-colour clear fills the target texture.
        public void Render()
        {
            var context = new ScriptableRenderContext();
            RenderPipelineManager.RaiseBegin(context, this);
            if (_targetTexture != null && _clearFlags == CameraClearFlags.SolidColor)
                _targetTexture.Fill(_backgroundColor);
            RenderPipelineManager.RaiseEnd(context, this);
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Carries no state or methods here, whereas Unity's context is what rendering commands are
    /// scheduled and submitted through; handlers of the pipeline events get an empty value.
    /// </summary>
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseBegin(ScriptableRenderContext context, Camera camera) => beginCameraRendering?.Invoke(context, camera);
        internal static void RaiseEnd(ScriptableRenderContext context, Camera camera) => endCameraRendering?.Invoke(context, camera);
    }

    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] _data;

        internal AsyncGPUReadbackRequest(byte[] data, int width, int height)
        {
            _data = data;
            this.width = width;
            this.height = height;
        }
        public bool hasError => _data == null;
        public int width { get; }
        public int height { get; }

        /// <summary>
        /// The layer argument is ignored in this stub, and the whole buffer is returned, whereas
        /// Unity returns the data of the requested layer.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (_data == null) throw new InvalidOperationException("AsyncGPUReadbackRequest: the readback failed");
            var items = MemoryMarshal.Cast<byte, T>(_data).ToArray();
            return new NativeArray<T>(items, Allocator.Temp);
        }
    }

    // Done at once: the texture's buffer is copied and the callback runs before Request returns.
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var request = new AsyncGPUReadbackRequest(Snapshot(src, mipIndex), src != null ? src.width : 0, src != null ? src.height : 0);
            callback?.Invoke(request);
            return request;
        }

        // 8-bit textures as RGBA bytes, float ones as four floats a pixel.
        static byte[] Snapshot(Texture src, int mipIndex)
        {
            // Any mip level but 0 gives a request whose hasError is true in this stub, whereas
            // Unity reads back the requested mip level.
            if (src == null || mipIndex != 0) return null;
            var pixels = src is RenderTexture rt ? rt.Buffer() : src.Pixels;
            if (src.EightBit)
            {
                var bytes = new byte[pixels.Length * 4];
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 c = pixels[i];
                    bytes[i * 4] = c.r;
                    bytes[i * 4 + 1] = c.g;
                    bytes[i * 4 + 2] = c.b;
                    bytes[i * 4 + 3] = c.a;
                }
                return bytes;
            }
            var floats = new float[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                floats[i * 4] = pixels[i].r;
                floats[i * 4 + 1] = pixels[i].g;
                floats[i * 4 + 2] = pixels[i].b;
                floats[i * 4 + 3] = pixels[i].a;
            }
            return MemoryMarshal.AsBytes(floats.AsSpan()).ToArray();
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
