// Stand-in for Unity's UnityEngine.RectTransform and RectTransformUtility (the engine cannot be had here).
// The rect is computed from the parent's rect and the anchors; a root screen-space canvas covers the screen.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Keeps anchors, size, pivot and anchored position as its own state and mirrors them into the
    /// Transform's local position. Each getter first calls Refresh, which takes up an outside
    /// change of local position or parent, and each setter goes through ChangeRect, which also
    /// rewrites the local positions of dependent child rects. The rect comes from the parent's rect
    /// and anchors, or, for a root canvas not in world space, from the screen size divided by its
    /// scale factor; it is cached per layout epoch while s_inLayout is set.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Edge
        {
            Left = 0,
            Right = 1,
            Top = 2,
            Bottom = 3,
        }

        /// <summary>
        /// Unlike Unity, which defines Horizontal and Vertical, this enum has no members here;
        /// SetSizeWithCurrentAnchors casts it to an index, 0 for x and 1 for y.
        /// </summary>
        public enum Axis
        {
        }

        // anchoredPosition is what a RectTransform keeps (as in Unity); the Transform's local position follows it. A change
        // made through the Transform (localPosition, position, SetParent keeping world values) is taken up at the next access.
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition;
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private float _z;
        // A new RectTransform is at rest in no parent; its first parent keeps its anchored position (SetParent(p, false)).
        private Vector3 _syncedLocal;
        private Transform _syncedParent;

        public Vector2 anchorMin { get { Refresh(); return _anchorMin; } set => ChangeRect(() => _anchorMin = value); }
        public Vector2 anchorMax { get { Refresh(); return _anchorMax; } set => ChangeRect(() => _anchorMax = value); }
        public Vector2 sizeDelta { get { Refresh(); return _sizeDelta; } set => ChangeRect(() => _sizeDelta = value); }
        public Vector2 pivot { get { Refresh(); return _pivot; } set => ChangeRect(() => _pivot = value); }

        public Vector2 anchoredPosition
        {
            get
            {
                Refresh();
                return _anchoredPosition;
            }
            set
            {
                Refresh();
                _anchoredPosition = value;
                WriteLocal();
            }
        }

        public Vector2 offsetMin
        {
            get
            {
                Refresh();
                return _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            }
            set
            {
                Vector2 offset = value - offsetMin;
                ChangeRect(() =>
                {
                    _sizeDelta -= offset;
                    _anchoredPosition += Vector2.Scale(offset, Vector2.one - _pivot);
                });
            }
        }

        public Vector2 offsetMax
        {
            get
            {
                Refresh();
                return _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            }
            set
            {
                Vector2 offset = value - offsetMax;
                ChangeRect(() =>
                {
                    _sizeDelta += offset;
                    _anchoredPosition += Vector2.Scale(offset, _pivot);
                });
            }
        }

        // While a layout pass runs nothing but the pass changes rects, so each rect is worked out once per change.
        [NonSerialized] private Rect _rectCache;
        [NonSerialized] private int _rectEpoch = -1;
        internal static int s_layoutEpoch;
        internal static bool s_inLayout;

        public Rect rect
        {
            get
            {
                if (s_inLayout && _rectEpoch == s_layoutEpoch)
                {
                    return _rectCache;
                }
                Vector2 size = RootCanvasSize(out bool isRoot);
                if (!isRoot)
                {
                    size = _sizeDelta + Vector2.Scale(_anchorMax - _anchorMin, ParentRect().size);
                }
                var result = new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
                if (s_inLayout)
                {
                    _rectCache = result;
                    _rectEpoch = s_layoutEpoch;
                }
                return result;
            }
        }

        // Takes up a change made through the Transform since the last access.
        private void Refresh()
        {
            if (m_LocalPosition != _syncedLocal)
            {
                TakeLocal();
            }
            else if (!ReferenceEquals(m_parent, _syncedParent))
            {
                // Re-parented without keeping world values: the anchored position stays, as in Unity.
                WriteLocal();
            }
        }

        private void TakeLocal()
        {
            Vector3 local = m_LocalPosition;
            _anchoredPosition = new Vector2(local.x, local.y) - AnchorReference();
            _z = local.z;
            _syncedLocal = local;
            _syncedParent = m_parent;
        }

        private void WriteLocal()
        {
            Vector2 point = AnchorReference() + _anchoredPosition;
            localPosition = new Vector3(point.x, point.y, _z);
            _syncedLocal = m_LocalPosition;
            _syncedParent = m_parent;
        }

        // The children keep their anchored positions while this rect changes (their local positions move with it).
        private void ChangeRect(Action change)
        {
            Refresh();
            var children = new System.Collections.Generic.List<RectTransform>();
            Collect(this, children);
            change();
            _rectEpoch = -1;
            WriteLocal();
            foreach (RectTransform child in children)
            {
                child._rectEpoch = -1;
                child.WriteLocal();
            }
        }

        // The RectTransforms below whose place depends on this rect: every child, and the children of stretched ones.
        private static void Collect(RectTransform node, System.Collections.Generic.List<RectTransform> into)
        {
            for (int i = 0; i < node.childCount; i++)
            {
                if (node.GetChild(i) is RectTransform child)
                {
                    child.Refresh();
                    into.Add(child);
                    if (child._anchorMin != child._anchorMax)
                    {
                        Collect(child, into);
                    }
                }
            }
        }

        internal void AddSignature(ref HashCode hash)
        {
            hash.Add(_anchorMin);
            hash.Add(_anchorMax);
            hash.Add(_pivot);
            hash.Add(_sizeDelta);
            hash.Add(_anchoredPosition);
            hash.Add(m_LocalPosition);
        }

        // The pivot's place in the parent's rect space: the anchor reference point plus anchoredPosition.
        internal Vector3 RectLocalPosition()
        {
            Refresh();
            Vector2 point = AnchorReference() + _anchoredPosition;
            return new Vector3(point.x, point.y, _z);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            ChangeRect(() =>
            {
                Vector2 delta = _sizeDelta;
                delta[i] = size - ParentRect().size[i] * (_anchorMax[i] - _anchorMin[i]);
                _sizeDelta = delta;
            });
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            ChangeRect(() =>
            {
                Vector2 min = _anchorMin, max = _anchorMax, delta = _sizeDelta, position = _anchoredPosition;
                min[axis] = anchor;
                max[axis] = anchor;
                delta[axis] = size;
                position[axis] = end ? -inset - size * (1f - _pivot[axis]) : inset + size * _pivot[axis];
                _anchorMin = min;
                _anchorMax = max;
                _sizeDelta = delta;
                _anchoredPosition = position;
            });
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                // This stub throws, unlike Unity, which logs this message as an error and returns
                // without filling the array.
                throw new ArgumentException("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        // For a screen-space canvas, world space is screen pixels, as in Unity.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 toWorld = RectTransformUtility.LocalToWorld(this);
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = toWorld.MultiplyPoint(fourCornersArray[i]);
            }
        }

        internal Rect ParentRect() => parent is RectTransform p ? p.rect : default;

        private Vector2 AnchorReference()
        {
            Rect parentRect = ParentRect();
            Vector2 anchor = new Vector2(Mathf.LerpUnclamped(_anchorMin.x, _anchorMax.x, _pivot.x),
                Mathf.LerpUnclamped(_anchorMin.y, _anchorMax.y, _pivot.y));
            return parentRect.min + Vector2.Scale(anchor, parentRect.size);
        }

        // A root canvas that is not in world space is sized by the screen (divided by its scale factor).
        private Canvas RootCanvas()
        {
            Canvas canvas = GetComponent<Canvas>();
            return canvas != null && canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace ? canvas : null;
        }

        private Vector2 RootCanvasSize(out bool isRoot)
        {
            Canvas canvas = RootCanvas();
            isRoot = canvas != null;
            if (!isRoot)
            {
                return default;
            }
            float scale = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            return new Vector2(Screen.width, Screen.height) / scale;
        }

        internal Matrix4x4 LocalMatrix() => Matrix4x4.TRS(RectLocalPosition(), localRotation, localScale);
    }

    public static class RectTransformUtility
    {
        // From a RectTransform's local space to world space; a screen-space canvas maps its rect onto the screen pixels.
        internal static Matrix4x4 LocalToWorld(Transform transform)
        {
            Matrix4x4 matrix = Matrix4x4.identity;
            for (Transform t = transform; t != null; t = t.parent)
            {
                Canvas canvas = t.GetComponent<Canvas>();
                if (canvas != null && canvas.isRootCanvas)
                {
                    if (canvas.renderMode == RenderMode.WorldSpace)
                    {
                        return t.localToWorldMatrix * matrix;
                    }
                    // Every root canvas not in world space, Screen Space - Camera included, maps
                    // to screen pixels here; in Unity a camera canvas lies in the world in front
                    // of its camera, so its world corners are not pixels.
                    Rect r = ((RectTransform)t).rect;
                    float scale = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
                    Matrix4x4 screen = Matrix4x4.TRS(new Vector3(-r.xMin * scale, -r.yMin * scale, 0f), Quaternion.identity,
                        new Vector3(scale, scale, scale));
                    return screen * matrix;
                }
                if (t is not RectTransform rt)
                {
                    return t.localToWorldMatrix * matrix;
                }
                matrix = rt.LocalMatrix() * matrix;
            }
            return matrix;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam,
            out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null)
            {
                return false;
            }
            // The cam argument is ignored; Unity casts a ray from it through the screen point onto
            // the rect's plane and returns false when that ray misses.
            Matrix4x4 toLocal = LocalToWorld(rect).inverse;
            localPoint = toLocal.MultiplyPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out Vector2 local) && rect.rect.Contains(local);
    }
}
