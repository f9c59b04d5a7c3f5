// Stand-in for Unity's UnityEngine.UI controls: Selectable, ColorBlock, Button, Scrollbar, ScrollRect
// (the engine cannot be had here). Their events fire when invoked or when pointer events reach them.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Stands in for the UI controls with their events only. A Selectable is interactable through
    /// its own flag and the enabled CanvasGroups above it, a Button invokes onClick on a left
    /// click, and a Scrollbar clamps its value to 0..1. A ScrollRect moves its content's anchored
    /// position and keeps its scrollbars' values and sizes in step through UpdateScrollbars.
    /// </summary>
    [Serializable]
    public struct ColorBlock : IEquatable<ColorBlock>
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };

        public bool Equals(ColorBlock other) =>
            normalColor == other.normalColor && highlightedColor == other.highlightedColor && pressedColor == other.pressedColor
            && selectedColor == other.selectedColor && disabledColor == other.disabledColor
            && colorMultiplier == other.colorMultiplier && fadeDuration == other.fadeDuration;

        public override bool Equals(object obj) => obj is ColorBlock other && Equals(other);
        public override int GetHashCode() => normalColor.GetHashCode() ^ pressedColor.GetHashCode();
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        private bool _interactable = true;

        /// <summary>
        /// Nothing here applies colors to targetGraphic, and OnSelect and OnDeselect are empty; in
        /// Unity a Selectable with the default color tint transition fades its target graphic
        /// between these colors as its state changes.
        /// </summary>
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }

        public bool interactable
        {
            get => _interactable;
            set
            {
                _interactable = value;
                // A control that stops being interactable loses the selection, as in Unity.
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
        }

        // Interactable itself, and no CanvasGroup above it says otherwise.
        public virtual bool IsInteractable()
        {
            if (!_interactable)
            {
                return false;
            }
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.interactable)
                    {
                        return false;
                    }
                    if (group.ignoreParentGroups)
                    {
                        break;
                    }
                }
            }
            return true;
        }

        // A press selects the control, as in Unity.
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }
        }

        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Press();
            }
        }

        private void Press()
        {
            if (IsActive() && IsInteractable())
            {
                onClick.Invoke();
            }
        }
    }

    public class Scrollbar : Selectable, IDragHandler
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom,
        }

        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float _value;
        private float _size = 0.2f;

        /// <summary>
        /// No member moves or resizes handleRect when value or size change; Unity's Scrollbar sets
        /// the handle's anchors from them, so here the handle stays where it was placed.
        /// </summary>
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; } = Direction.LeftToRight;
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float size { get => _size; set => _size = Mathf.Clamp01(value); }

        public float value
        {
            get => _value;
            set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool sendCallback)
        {
            float old = value;
            _value = Mathf.Clamp01(input);
            if (sendCallback && old != value)
            {
                onValueChanged.Invoke(value);
            }
        }

        // Moves the value by the drag along the bar's axis, in proportion to the free track length.
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            RectTransform track = handleRect != null && handleRect.parent is RectTransform area ? area : transform as RectTransform;
            if (track == null)
            {
                return;
            }
            bool vertical = direction == Direction.BottomToTop || direction == Direction.TopToBottom;
            float length = (vertical ? track.rect.height : track.rect.width) * (1f - size);
            if (length <= 0f)
            {
                return;
            }
            // The drag's delta is used here; Unity places the handle from the pointer's position
            // inside the handle's container, less the pointer's offset on the handle at the press.
            float moved = (vertical ? eventData.delta.y : eventData.delta.x) / length;
            bool reversed = direction == Direction.RightToLeft || direction == Direction.TopToBottom;
            value = Mathf.Clamp01(value + (reversed ? -moved : moved));
        }
    }

    public class ScrollRect : UIBehaviour, IScrollHandler, IDragHandler
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped,
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHideAndExpandViewport,
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        private Scrollbar _horizontalScrollbar;
        private Scrollbar _verticalScrollbar;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float horizontalScrollbarSpacing { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        public Scrollbar verticalScrollbar
        {
            get => _verticalScrollbar;
            set
            {
                _verticalScrollbar?.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                _verticalScrollbar = value;
                _verticalScrollbar?.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        private RectTransform viewRect => viewport != null ? viewport : transform as RectTransform;

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set
            {
                SetNormalizedPosition(value.x, 0);
                SetNormalizedPosition(value.y, 1);
            }
        }

        public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }
        private void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

        // 0 shows the content's start (left or bottom), 1 its end (right or top), as in Unity.
        private float GetNormalizedPosition(int axis)
        {
            if (!ContentBounds(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize))
            {
                return 0f;
            }
            float hidden = contentSize - viewSize;
            if (hidden <= 0f)
            {
                return viewMin > contentMin ? 1f : 0f;
            }
            return (viewMin - contentMin) / hidden;
        }

        private void SetNormalizedPosition(float value, int axis)
        {
            if (!ContentBounds(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize))
            {
                return;
            }
            float hidden = contentSize - viewSize;
            float wantedMin = viewMin - value * hidden;
            float move = wantedMin - contentMin;
            if (Mathf.Abs(move) > 0.01f)
            {
                Vector2 position = content.anchoredPosition;
                position[axis] += move;
                content.anchoredPosition = position;
                onValueChanged.Invoke(normalizedPosition);
            }
            UpdateScrollbars();
        }

        // The content's and the viewport's extent along an axis, both in the viewport's space.
        private bool ContentBounds(int axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize)
        {
            contentMin = contentSize = viewMin = viewSize = 0f;
            RectTransform view = viewRect;
            if (content == null || view == null)
            {
                return false;
            }
            Rect viewBounds = view.rect;
            Matrix4x4 toView = RectTransformUtility.LocalToWorld(view).inverse * RectTransformUtility.LocalToWorld(content);
            Rect contentRect = content.rect;
            Vector3 a = toView.MultiplyPoint(new Vector3(contentRect.xMin, contentRect.yMin, 0f));
            Vector3 b = toView.MultiplyPoint(new Vector3(contentRect.xMax, contentRect.yMax, 0f));
            contentMin = Mathf.Min(a[axis], b[axis]);
            contentSize = Mathf.Abs(b[axis] - a[axis]);
            viewMin = axis == 0 ? viewBounds.xMin : viewBounds.yMin;
            viewSize = axis == 0 ? viewBounds.width : viewBounds.height;
            return true;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive())
            {
                return;
            }
            Vector2 delta = data.scrollDelta;
            // Scrolling down moves the content up, as in Unity.
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            MoveContent(delta * scrollSensitivity);
        }

        /// <summary>
        /// Content follows the pointer's delta divided by the root canvas's scale factor and stops
        /// on release; Unity's ScrollRect measures the pointer from where the drag began and, with
        /// inertia on by default, keeps the content moving after release.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            Vector2 delta = eventData.delta;
            Canvas canvas = GetComponentInParentCanvas();
            if (canvas != null && canvas.scaleFactor > 0f)
            {
                delta /= canvas.scaleFactor;
            }
            MoveContent(delta);
        }

        private Canvas GetComponentInParentCanvas()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Canvas canvas = t.GetComponent<Canvas>();
                if (canvas != null) return canvas.rootCanvas;
            }
            return null;
        }

        private void MoveContent(Vector2 delta)
        {
            if (content == null)
            {
                return;
            }
            if (!horizontal) delta.x = 0f;
            if (!vertical) delta.y = 0f;
            Vector2 before = content.anchoredPosition;
            content.anchoredPosition = before + delta;
            if (movementType != MovementType.Unrestricted)
            {
                // Elastic content would spring back over time; here it is held inside at once, like Clamped.
                for (int axis = 0; axis < 2; axis++)
                {
                    if (!ContentBounds(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize))
                    {
                        continue;
                    }
                    float offset = 0f;
                    if (contentSize <= viewSize)
                    {
                        // Content that fits stays where it is along that axis.
                        offset = before[axis] - content.anchoredPosition[axis];
                    }
                    else if (contentMin > viewMin)
                    {
                        offset = viewMin - contentMin;
                    }
                    else if (contentMin + contentSize < viewMin + viewSize)
                    {
                        offset = viewMin + viewSize - (contentMin + contentSize);
                    }
                    Vector2 position = content.anchoredPosition;
                    position[axis] += offset;
                    content.anchoredPosition = position;
                }
            }
            if (content.anchoredPosition != before)
            {
                onValueChanged.Invoke(normalizedPosition);
            }
            UpdateScrollbars();
        }

        private void UpdateScrollbars()
        {
            _horizontalScrollbar?.SetValueWithoutNotify(horizontalNormalizedPosition);
            _verticalScrollbar?.SetValueWithoutNotify(verticalNormalizedPosition);
            UpdateScrollbarSize(_verticalScrollbar, 1);
            UpdateScrollbarSize(_horizontalScrollbar, 0);
        }

        private void UpdateScrollbarSize(Scrollbar bar, int axis)
        {
            if (bar == null || !ContentBounds(axis, out _, out float contentSize, out _, out float viewSize))
            {
                return;
            }
            bar.size = contentSize > 0f ? Mathf.Clamp01(viewSize / contentSize) : 1f;
        }

        // Called after layout: the scroll bars follow the content, and auto-hidden bars hide when everything fits.
        internal void AfterLayout()
        {
            bool expand = viewport != null && (verticalScrollbarVisibility == ScrollbarVisibility.AutoHideAndExpandViewport
                || horizontalScrollbarVisibility == ScrollbarVisibility.AutoHideAndExpandViewport);
            if (expand)
            {
                // The viewport fills the scroll rect, less the room of each bar that is needed.
                viewport.anchorMin = Vector2.zero;
                viewport.anchorMax = Vector2.one;
                viewport.sizeDelta = Vector2.zero;
                viewport.anchoredPosition = Vector2.zero;
            }
            bool vertical = HideIfFits(_verticalScrollbar, verticalScrollbarVisibility, 1);
            bool horizontal = HideIfFits(_horizontalScrollbar, horizontalScrollbarVisibility, 0);
            if (expand)
            {
                Vector2 room = Vector2.zero;
                if (vertical && verticalScrollbarVisibility == ScrollbarVisibility.AutoHideAndExpandViewport)
                {
                    room.x = ((RectTransform)_verticalScrollbar.transform).rect.width + verticalScrollbarSpacing;
                }
                if (horizontal && horizontalScrollbarVisibility == ScrollbarVisibility.AutoHideAndExpandViewport)
                {
                    room.y = ((RectTransform)_horizontalScrollbar.transform).rect.height + horizontalScrollbarSpacing;
                }
                viewport.sizeDelta = -room;
            }
            UpdateScrollbars();
        }

        // Shows an auto-hiding bar only while the content overflows; true when the bar is shown.
        private bool HideIfFits(Scrollbar bar, ScrollbarVisibility visibility, int axis)
        {
            if (bar == null || !ContentBounds(axis, out _, out float contentSize, out _, out float viewSize))
            {
                return false;
            }
            if (visibility == ScrollbarVisibility.Permanent)
            {
                return bar.gameObject.activeSelf;
            }
            bool needed = contentSize > viewSize + 0.01f;
            if (bar.gameObject.activeSelf != needed)
            {
                bar.gameObject.SetActive(needed);
            }
            return needed;
        }
    }
}
