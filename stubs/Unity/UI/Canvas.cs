// Stand-in for Unity's UnityEngine.Canvas, CanvasGroup, RenderMode, and UnityEngine.UI's CanvasScaler and GraphicRaycaster
// (the engine cannot be had here). Nothing is drawn; a canvas keeps its settings, and at the end of each frame its layout is
// rebuilt if anything it depends on changed.
using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        WorldSpace = 2,
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private float _scaleFactor = 1f;
        private int _sortingOrder;
        [NonSerialized] private int? _laidOut;

        // Layout is brought up to date at the end of every frame, as Unity does before it draws.
        static Canvas()
        {
            Engine.EndOfFrame += UpdateCanvases;
        }

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public float referencePixelsPerUnit { get; set; } = 100f;

        public int sortingOrder
        {
            get => _sortingOrder;
            set => _sortingOrder = Mathf.Clamp(value, short.MinValue, short.MaxValue);
        }

        public bool isRootCanvas => FindParentCanvas() == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas up = FindParentCanvas(); up != null; up = up.FindParentCanvas())
                {
                    root = up;
                }
                return root;
            }
        }

        // A root canvas with an enabled CanvasScaler takes its scale from the scaler; a nested one from its root.
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas)
                {
                    return rootCanvas.scaleFactor;
                }
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                if (scaler != null && scaler.enabled && renderMode != RenderMode.WorldSpace)
                {
                    return scaler.ComputeScaleFactor();
                }
                return _scaleFactor;
            }
            set => _scaleFactor = value;
        }

        // At the end of a frame a canvas whose layout inputs did not change since its last rebuild is left as it is.
        private static void UpdateCanvases() => UpdateCanvases(false);

        private static void UpdateCanvases(bool force)
        {
            foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (canvas.isRootCanvas && canvas.isActiveAndEnabled && canvas.transform is RectTransform rect)
                {
                    canvas.DriveRootTransform();
                    if (!force && canvas._laidOut == LayoutRebuilder.Signature(rect))
                    {
                        continue;
                    }
                    LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
                    canvas._laidOut = LayoutRebuilder.Signature(rect);
                }
            }
        }

        // A screen-space root canvas sits on the screen: its centre at the screen's centre, scaled by its scale factor.
        internal void DriveRootTransform()
        {
            if (renderMode == RenderMode.WorldSpace || !isRootCanvas)
            {
                return;
            }
            Transform t = transform;
            Vector3 parentScale = t.parent != null ? t.parent.lossyScale : Vector3.one;
            float scale = scaleFactor > 0f ? scaleFactor : 1f;
            t.rotation = Quaternion.identity;
            t.localScale = new Vector3(SafeDivide(scale, parentScale.x), SafeDivide(scale, parentScale.y), SafeDivide(scale, parentScale.z));
            t.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        private static float SafeDivide(float a, float b) => b == 0f ? 0f : a / b;

        private Canvas FindParentCanvas()
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                Canvas canvas = t.GetComponent<Canvas>();
                if (canvas != null && canvas.enabled)
                {
                    return canvas;
                }
            }
            return null;
        }
    }

    // Fades and gates everything beneath it; nested groups multiply their alpha unless ignoreParentGroups.
    public sealed class CanvasGroup : Behaviour
    {
        private float _alpha = 1f;

        public float alpha { get => _alpha; set => _alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2,
        }

        private float _matchWidthOrHeight;

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get => _matchWidthOrHeight; set => _matchWidthOrHeight = Mathf.Clamp01(value); }

        // The factor Unity's scaler would give the canvas for the current screen size.
        internal float ComputeScaleFactor()
        {
            switch (uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                {
                    if (referenceResolution.x <= 0f || referenceResolution.y <= 0f)
                    {
                        return 1f;
                    }
                    float width = Screen.width / referenceResolution.x;
                    float height = Screen.height / referenceResolution.y;
                    switch (screenMatchMode)
                    {
                        case ScreenMatchMode.Expand:
                            return Mathf.Min(width, height);
                        case ScreenMatchMode.Shrink:
                            return Mathf.Max(width, height);
                        default:
                            // Averaged in log space, so 0.5 weighs width and height equally.
                            float log = Mathf.Lerp(Mathf.Log(width, 2f), Mathf.Log(height, 2f), matchWidthOrHeight);
                            return Mathf.Pow(2f, log);
                    }
                }
                case ScaleMode.ConstantPhysicalSize:
                    // Sizes in points: 72 to the inch.
                    return Screen.dpi / 72f;
                default:
                    return scaleFactor;
            }
        }
    }

    // Lets pointer events reach this canvas's graphics (see EventSystemPointer.cs).
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
    }
}
