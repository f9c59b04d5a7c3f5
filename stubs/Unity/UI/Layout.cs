// Stand-in for Unity's UI layout system (the engine cannot be had here): TextAnchor, RectOffset, UnityEngine.UI's
// ILayoutElement and friends, LayoutElement, the layout groups, ContentSizeFitter, LayoutUtility and LayoutRebuilder.
// Layout is computed as Unity does it (sizes bottom-up, then placement top-down, width before height); it runs for a canvas
// at the end of a frame in which its inputs changed (Canvas.cs), or at once through LayoutRebuilder.ForceRebuildLayoutImmediate.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Only six of Unity's nine anchors are defined and the right-hand ones are absent. The values
    /// kept match Unity's, so GetAlignmentOnAxis can split them with % 3 and / 3.
    /// </summary>
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        MiddleLeft = 3,
        MiddleCenter = 4,
        LowerLeft = 6,
        LowerCenter = 7,
    }

    [Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }

    public interface ILayoutIgnorer
    {
        bool ignoreLayout { get; }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        /// <summary>
        /// These are plain properties. Unity's LayoutElement calls SetDirty when one of them
        /// changes, but here nothing is marked for rebuild, and a change is only noticed when the
        /// hash from LayoutRebuilder.Signature differs.
        /// </summary>
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
        public virtual int layoutPriority { get; set; } = 1;

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        private readonly List<RectTransform> _rectChildren = new List<RectTransform>();
        private Vector2 _totalMinSize;
        private Vector2 _totalPreferredSize;
        private Vector2 _totalFlexibleSize;

        /// <summary>
        /// As with LayoutElement, setting padding or childAlignment marks nothing dirty here, while
        /// Unity's LayoutGroup setters do. The signature hash is what picks up the change.
        /// </summary>
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;

        protected RectTransform rectTransform => transform as RectTransform;
        protected List<RectTransform> rectChildren => _rectChildren;

        public virtual float minWidth => GetTotalMinSize(0);
        public virtual float preferredWidth => GetTotalPreferredSize(0);
        public virtual float flexibleWidth => GetTotalFlexibleSize(0);
        public virtual float minHeight => GetTotalMinSize(1);
        public virtual float preferredHeight => GetTotalPreferredSize(1);
        public virtual float flexibleHeight => GetTotalFlexibleSize(1);
        public virtual int layoutPriority => 0;

        // The active children that take part in the layout.
        public virtual void CalculateLayoutInputHorizontal()
        {
            _rectChildren.Clear();
            for (int i = 0; i < transform.childCount; i++)
            {
                if (transform.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy && !Ignored(child))
                {
                    _rectChildren.Add(child);
                }
            }
        }

        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        private static bool Ignored(RectTransform child)
        {
            foreach (Component component in LayoutRebuilder.Live(child))
            {
                if (component is ILayoutIgnorer ignorer && LayoutRebuilder.Enabled(component) && ignorer.ignoreLayout)
                {
                    return true;
                }
            }
            return false;
        }

        internal virtual void AddSignature(ref HashCode hash)
        {
            hash.Add(padding.left);
            hash.Add(padding.right);
            hash.Add(padding.top);
            hash.Add(padding.bottom);
            hash.Add(childAlignment);
        }

        protected float GetTotalMinSize(int axis) => _totalMinSize[axis];
        protected float GetTotalPreferredSize(int axis) => _totalPreferredSize[axis];
        protected float GetTotalFlexibleSize(int axis) => _totalFlexibleSize[axis];

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            _totalMinSize[axis] = totalMin;
            _totalPreferredSize[axis] = totalPreferred;
            _totalFlexibleSize[axis] = totalFlexible;
        }

        // Where content of the given size starts along an axis, by the child alignment.
        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float requiredSpace = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float availableSpace = rectTransform.rect.size[axis];
            float surplusSpace = availableSpace - requiredSpace;
            return (axis == 0 ? padding.left : padding.top) + surplusSpace * GetAlignmentOnAxis(axis);
        }

        protected float GetAlignmentOnAxis(int axis) =>
            axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        // Positions are measured from the left edge, or down from the top edge.
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos)
        {
            // Unity also records the driven anchors, position and size of the child with a
            // DrivenRectTransformTracker, but nothing is tracked here.
            if (rect != null)
            {
                rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos,
                    rect.sizeDelta[axis]);
            }
        }

        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect != null)
            {
                rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
            }
        }
    }

    /// <summary>
    /// Unity's version also has childScaleWidth, childScaleHeight and reverseArrangement. This one
    /// has none of them, so child scale never enters the sizes and children are always placed in
    /// hierarchy order.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal override void AddSignature(ref HashCode hash)
        {
            base.AddSignature(ref hash);
            hash.Add(spacing);
            hash.Add(childForceExpandWidth);
            hash.Add(childForceExpandHeight);
            hash.Add(childControlWidth);
            hash.Add(childControlHeight);
        }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float combinedPadding = axis == 0 ? padding.horizontal : padding.vertical;
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            bool forceExpand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float totalMin = combinedPadding;
            float totalPreferred = combinedPadding;
            float totalFlexible = 0f;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            foreach (RectTransform child in rectChildren)
            {
                GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + combinedPadding, totalMin);
                    totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && rectChildren.Count > 0)
            {
                totalMin -= spacing;
                totalPreferred -= spacing;
            }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
            SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = rectTransform.rect.size[axis];
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            bool forceExpand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float alignmentOnAxis = GetAlignmentOnAxis(axis);
            bool alongOtherAxis = isVertical ^ (axis == 1);
            int count = rectChildren.Count;
            if (alongOtherAxis)
            {
                float innerSize = size - (axis == 0 ? padding.horizontal : padding.vertical);
                for (int i = 0; i < count; i++)
                {
                    RectTransform child = rectChildren[i];
                    GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                    float requiredSpace = Mathf.Clamp(innerSize, min, flexible > 0f ? size : preferred);
                    float startOffset = GetStartOffset(axis, requiredSpace);
                    if (controlSize)
                    {
                        SetChildAlongAxis(child, axis, startOffset, requiredSpace);
                    }
                    else
                    {
                        float offsetInCell = (requiredSpace - child.sizeDelta[axis]) * alignmentOnAxis;
                        SetChildAlongAxis(child, axis, startOffset + offsetInCell);
                    }
                }
                return;
            }

            float pos = axis == 0 ? padding.left : padding.top;
            float itemFlexibleMultiplier = 0f;
            float surplusSpace = size - GetTotalPreferredSize(axis);
            if (surplusSpace > 0f)
            {
                if (GetTotalFlexibleSize(axis) == 0f)
                {
                    pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
                }
                else if (GetTotalFlexibleSize(axis) > 0f)
                {
                    itemFlexibleMultiplier = surplusSpace / GetTotalFlexibleSize(axis);
                }
            }
            float minMaxLerp = 0f;
            if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
            {
                minMaxLerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
            }
            for (int i = 0; i < count; i++)
            {
                RectTransform child = rectChildren[i];
                GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * itemFlexibleMultiplier;
                if (controlSize)
                {
                    SetChildAlongAxis(child, axis, pos, childSize);
                }
                else
                {
                    float offsetInCell = (childSize - child.sizeDelta[axis]) * alignmentOnAxis;
                    SetChildAlongAxis(child, axis, pos + offsetInCell);
                }
                pos += childSize + spacing;
            }
        }

        private static void GetChildSizes(RectTransform child, int axis, bool controlSize, bool forceExpand,
            out float min, out float preferred, out float flexible)
        {
            if (!controlSize)
            {
                min = child.sizeDelta[axis];
                preferred = min;
                flexible = 0f;
            }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (forceExpand)
            {
                flexible = Mathf.Max(flexible, 1f);
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            CalcAlongAxis(0, false);
        }

        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            CalcAlongAxis(0, true);
        }

        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    /// <summary>
    /// Unity's GridLayoutGroup also offers startCorner and startAxis. This one lacks both, so the
    /// fill order cannot be changed.
    /// </summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        private int _constraintCount = 2;

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; } = Vector2.zero;
        public Constraint constraint { get; set; } = Constraint.Flexible;
        public int constraintCount { get => _constraintCount; set => _constraintCount = Mathf.Max(1, value); }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            int minColumns, preferredColumns;
            if (constraint == Constraint.FixedColumnCount)
            {
                minColumns = preferredColumns = constraintCount;
            }
            else if (constraint == Constraint.FixedRowCount)
            {
                minColumns = preferredColumns = Mathf.CeilToInt(rectChildren.Count / (float)constraintCount - 0.001f);
            }
            else
            {
                minColumns = 1;
                preferredColumns = Mathf.CeilToInt(Mathf.Sqrt(rectChildren.Count));
            }
            SetLayoutInputForAxis(
                padding.horizontal + (cellSize.x + spacing.x) * minColumns - spacing.x,
                padding.horizontal + (cellSize.x + spacing.x) * preferredColumns - spacing.x,
                -1f, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int minRows;
            if (constraint == Constraint.FixedColumnCount)
            {
                minRows = Mathf.CeilToInt(rectChildren.Count / (float)constraintCount - 0.001f);
            }
            else if (constraint == Constraint.FixedRowCount)
            {
                minRows = constraintCount;
            }
            else
            {
                float width = rectTransform.rect.width;
                int cellCountX = Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
                minRows = Mathf.CeilToInt(rectChildren.Count / (float)cellCountX);
            }
            float minSpace = padding.vertical + (cellSize.y + spacing.y) * minRows - spacing.y;
            SetLayoutInputForAxis(minSpace, minSpace, -1f, 1);
        }

        internal override void AddSignature(ref HashCode hash)
        {
            base.AddSignature(ref hash);
            hash.Add(cellSize);
            hash.Add(spacing);
            hash.Add(constraint);
            hash.Add(constraintCount);
        }

        public override void SetLayoutHorizontal() => SetCellsAlongAxis(0);
        public override void SetLayoutVertical() => SetCellsAlongAxis(1);

        private void SetCellsAlongAxis(int axis)
        {
            int count = rectChildren.Count;
            if (axis == 0)
            {
                // Sizes first; positions are set with the vertical pass.
                foreach (RectTransform child in rectChildren)
                {
                    child.anchorMin = Vector2.up;
                    child.anchorMax = Vector2.up;
                    child.sizeDelta = cellSize;
                }
                return;
            }
            float width = rectTransform.rect.size.x;
            float height = rectTransform.rect.size.y;
            int cellCountX = 1;
            int cellCountY = 1;
            if (constraint == Constraint.FixedColumnCount)
            {
                cellCountX = constraintCount;
                if (count > cellCountX) cellCountY = count / cellCountX + (count % cellCountX > 0 ? 1 : 0);
            }
            else if (constraint == Constraint.FixedRowCount)
            {
                cellCountY = constraintCount;
                if (count > cellCountY) cellCountX = count / cellCountY + (count % cellCountY > 0 ? 1 : 0);
            }
            else
            {
                cellCountX = cellSize.x + spacing.x <= 0f ? int.MaxValue
                    : Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
                cellCountY = cellSize.y + spacing.y <= 0f ? int.MaxValue
                    : Mathf.Max(1, Mathf.FloorToInt((height - padding.vertical + spacing.y + 0.001f) / (cellSize.y + spacing.y)));
            }
            // Filled row by row from the upper left corner.
            int cellsPerMainAxis = cellCountX;
            int actualCellCountX = Mathf.Clamp(cellCountX, 1, Mathf.Max(1, count));
            int actualCellCountY = Mathf.Clamp(cellCountY, 1, Mathf.Max(1, Mathf.CeilToInt(count / (float)cellsPerMainAxis)));
            Vector2 requiredSpace = new Vector2(
                actualCellCountX * cellSize.x + (actualCellCountX - 1) * spacing.x,
                actualCellCountY * cellSize.y + (actualCellCountY - 1) * spacing.y);
            Vector2 startOffset = new Vector2(GetStartOffset(0, requiredSpace.x), GetStartOffset(1, requiredSpace.y));
            for (int i = 0; i < count; i++)
            {
                int positionX = i % cellsPerMainAxis;
                int positionY = i / cellsPerMainAxis;
                SetChildAlongAxis(rectChildren[i], 0, startOffset.x + (cellSize.x + spacing.x) * positionX, cellSize.x);
                SetChildAlongAxis(rectChildren[i], 1, startOffset.y + (cellSize.y + spacing.y) * positionY, cellSize.y);
            }
        }
    }

    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize,
        }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;

        public virtual void SetLayoutHorizontal() => Fit(0, horizontalFit);
        public virtual void SetLayoutVertical() => Fit(1, verticalFit);

        private void Fit(int axis, FitMode fit)
        {
            if (fit == FitMode.Unconstrained || transform is not RectTransform rect)
            {
                return;
            }
            float size = fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rect, axis) : LayoutUtility.GetPreferredSize(rect, axis);
            rect.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);

        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
        public static float GetPreferredWidth(RectTransform rect) =>
            Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0f), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0f);

        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
        public static float GetPreferredHeight(RectTransform rect) =>
            Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0f);

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue) =>
            GetLayoutProperty(rect, property, defaultValue, out _);

        // Of the enabled layout elements on the object, those of the highest priority that set the property (>= 0) win, largest first.
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue,
            out ILayoutElement source)
        {
            source = null;
            if (rect == null)
            {
                return 0f;
            }
            float result = defaultValue;
            int maxPriority = int.MinValue;
            List<Component> components = LayoutRebuilder.Live(rect);
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] is not ILayoutElement element || !LayoutRebuilder.Enabled(components[i]))
                {
                    continue;
                }
                int priority = element.layoutPriority;
                if (priority < maxPriority)
                {
                    continue;
                }
                float value = property(element);
                if (value < 0f)
                {
                    continue;
                }
                if (priority > maxPriority)
                {
                    result = value;
                    maxPriority = priority;
                    source = element;
                }
                else if (value > result)
                {
                    result = value;
                    source = element;
                }
            }
            return result;
        }
    }

    public static class LayoutRebuilder
    {
        // A hash of everything the layout of a canvas reads and writes: when it is unchanged, a rebuild would change nothing.
        internal static int Signature(RectTransform root)
        {
            var hash = new HashCode();
            hash.Add(Screen.width);
            hash.Add(Screen.height);
            bool outer = !RectTransform.s_inLayout;
            RectTransform.s_layoutEpoch++;
            RectTransform.s_inLayout = true;
            try
            {
                AddSignature(root, ref hash);
            }
            finally
            {
                if (outer)
                {
                    RectTransform.s_inLayout = false;
                }
            }
            return hash.ToHashCode();
        }

        private static void AddSignature(Transform node, ref HashCode hash)
        {
            GameObject go = node.gameObject;
            hash.Add(go.GetInstanceID());
            hash.Add(go.activeSelf);
            hash.Add(node.childCount);
            if (!go.activeSelf)
            {
                return;
            }
            (node as RectTransform)?.AddSignature(ref hash);
            foreach (Component component in Live(node))
            {
                bool enabled = Enabled(component);
                hash.Add(component.GetInstanceID());
                hash.Add(enabled);
                if (!enabled)
                {
                    continue;
                }
                switch (component)
                {
                    case LayoutGroup group:
                        group.AddSignature(ref hash);
                        break;
                    case ContentSizeFitter fitter:
                        hash.Add(fitter.horizontalFit);
                        hash.Add(fitter.verticalFit);
                        break;
                    case TMPro.TMP_Text text:
                        text.AddSignature(ref hash);
                        break;
                    case ScrollRect scroll:
                        hash.Add(scroll.verticalScrollbarVisibility);
                        hash.Add(scroll.horizontalScrollbarVisibility);
                        hash.Add(scroll.verticalScrollbarSpacing);
                        hash.Add(scroll.horizontalScrollbarSpacing);
                        break;
                    case Canvas canvas:
                        hash.Add(canvas.scaleFactor);
                        hash.Add(canvas.renderMode);
                        break;
                    case ILayoutElement element:
                        hash.Add(element.minWidth);
                        hash.Add(element.preferredWidth);
                        hash.Add(element.flexibleWidth);
                        hash.Add(element.minHeight);
                        hash.Add(element.preferredHeight);
                        hash.Add(element.flexibleHeight);
                        hash.Add(element.layoutPriority);
                        if (element is ILayoutIgnorer ignorer)
                        {
                            hash.Add(ignorer.ignoreLayout);
                        }
                        break;
                }
            }
            for (int i = 0; i < node.childCount; i++)
            {
                AddSignature(node.GetChild(i), ref hash);
            }
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null || !layoutRoot.gameObject.activeInHierarchy)
            {
                return;
            }
            bool outer = !RectTransform.s_inLayout;
            RectTransform.s_layoutEpoch++;
            RectTransform.s_inLayout = true;
            try
            {
                Calculate(layoutRoot, e => e.CalculateLayoutInputHorizontal());
                Control(layoutRoot, c => c.SetLayoutHorizontal());
                Calculate(layoutRoot, e => e.CalculateLayoutInputVertical());
                Control(layoutRoot, c => c.SetLayoutVertical());
            }
            finally
            {
                if (outer)
                {
                    RectTransform.s_inLayout = false;
                }
            }
            AfterLayout(layoutRoot);
        }

        // The live components of an object (no copy is made; callers only read it).
        internal static List<Component> Live(Transform node) => node.gameObject.ComponentList;

        internal static bool Enabled(Component component) =>
            !component.m_destroyed && (component is not Behaviour b || b.isActiveAndEnabled);

        // Children before parents, as a parent's sizes come from its children's.
        private static void Calculate(Transform node, Action<ILayoutElement> action)
        {
            for (int i = 0; i < node.childCount; i++)
            {
                Transform child = node.GetChild(i);
                if (child.gameObject.activeInHierarchy)
                {
                    Calculate(child, action);
                }
            }
            List<Component> components = Live(node);
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] is ILayoutElement element && Enabled(components[i]))
                {
                    action(element);
                }
            }
        }

        // Parents before children; on each object the self-fitting controllers go before the groups.
        private static void Control(Transform node, Action<ILayoutController> action)
        {
            Component[] components = Live(node).ToArray();
            foreach (Component component in components)
            {
                if (component is ILayoutSelfController controller && Enabled(component))
                {
                    action(controller);
                }
            }
            foreach (Component component in components)
            {
                if (component is ILayoutController controller && component is not ILayoutSelfController && Enabled(component))
                {
                    action(controller);
                }
            }
            for (int i = 0; i < node.childCount; i++)
            {
                Transform child = node.GetChild(i);
                if (child.gameObject.activeInHierarchy)
                {
                    Control(child, action);
                }
            }
        }

        // What Unity does when it draws: auto-sized text settles on its size, and scroll views follow their content.
        private static void AfterLayout(Transform node)
        {
            foreach (Component component in Live(node).ToArray())
            {
                if (component is TMPro.TMP_Text text && Enabled(text))
                {
                    text.UpdateAutoSize();
                }
                else if (component is ScrollRect scroll && scroll.isActiveAndEnabled)
                {
                    scroll.AfterLayout();
                }
            }
            for (int i = 0; i < node.childCount; i++)
            {
                Transform child = node.GetChild(i);
                if (child.gameObject.activeInHierarchy)
                {
                    AfterLayout(child);
                }
            }
        }
    }
}
