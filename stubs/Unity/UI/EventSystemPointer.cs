// Stand-in for Unity's UI input module (the part of the EventSystem that turns the mouse into pointer events): the engine
// cannot be had here. While the cursor is free, the mouse's position, left button and scroll wheel reach the topmost raycast
// target under the pointer (canvases by sorting order, later siblings on top): enter/exit, down/up/click, drags and scrolling.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public partial class EventSystem
    {
        private PointerEventData _pointer;
        private GameObject _hovered;

        /// <summary>
        /// This stub's EventSystem reads the mouse itself each frame, unlike Unity, whose
        /// EventSystem hands the frame to a separate input module component.
        /// </summary>
        protected virtual void Update()
        {
            if (current != this)
            {
                return;
            }
            Mouse mouse = Mouse.current;
            if (mouse == null || Cursor.lockState == CursorLockMode.Locked)
            {
                return;
            }
            _pointer ??= new PointerEventData(this);
            PointerEventData data = _pointer;
            data.Reset();
            data.position = mouse.position.ReadValue();
            data.delta = mouse.delta.ReadValue();
            data.scrollDelta = mouse.scroll.ReadValue();
            data.button = PointerEventData.InputButton.Left;
            GameObject hit = RaycastTopmost(data.position);

            if (hit != _hovered)
            {
                // Enter and exit go only to the nearest object up the hierarchy that handles them,
                // unlike Unity, which sends them to every object entered or left below the common
                // ancestor.
                ExecuteEvents.ExecuteHierarchy(_hovered, data, ExecuteEvents.pointerExitHandler);
                _hovered = hit;
                data.pointerEnter = hit;
                ExecuteEvents.ExecuteHierarchy(hit, data, ExecuteEvents.pointerEnterHandler);
            }

            if (mouse.leftButton.wasPressedThisFrame)
            {
                data.pressPosition = data.position;
                data.eligibleForClick = true;
                data.dragging = false;
                GameObject pressed = ExecuteEvents.ExecuteHierarchy(hit, data, ExecuteEvents.pointerDownHandler);
                pressed ??= Handler<IPointerClickHandler>(hit);
                // Selection is cleared only when the press hits nothing, unlike Unity's input
                // modules, which also clear it when the pressed object's select handler differs
                // from the current selection.
                if (pressed == null && hit == null)
                {
                    SetSelectedGameObject(null, data);
                }
                data.pointerPress = pressed;
                data.pointerDrag = Handler<IDragHandler>(hit);
            }

            if (mouse.leftButton.isPressed && data.pointerDrag != null && data.delta.sqrMagnitude > 0f)
            {
                if (!data.dragging
                    && (data.position - data.pressPosition).sqrMagnitude >= pixelDragThreshold * pixelDragThreshold)
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                    data.dragging = true;
                    data.eligibleForClick = false;
                }
                if (data.dragging)
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
                }
            }

            if (mouse.leftButton.wasReleasedThisFrame)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                if (data.eligibleForClick && data.pointerPress != null && Handler<IPointerClickHandler>(hit) == data.pointerPress)
                {
                    // Every click counts as one here, unlike Unity, which raises clickCount for
                    // quick successive clicks.
                    data.clickCount = 1;
                    data.clickTime = Time.unscaledTime;
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
                }
                if (data.dragging)
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
                }
                data.pointerPress = null;
                data.pointerDrag = null;
                data.dragging = false;
                data.eligibleForClick = false;
            }

            if (data.scrollDelta.sqrMagnitude > 0f)
            {
                ExecuteEvents.ExecuteHierarchy(hit, data, ExecuteEvents.scrollHandler);
            }
        }

        // The object (at or above the one hit) that handles T.
        private static GameObject Handler<T>(GameObject hit) where T : IEventSystemHandler
        {
            for (Transform t = hit != null ? hit.transform : null; t != null; t = t.parent)
            {
                if (ExecuteEvents.CanHandleEvent<T>(t.gameObject))
                {
                    return t.gameObject;
                }
            }
            return null;
        }

        // The topmost graphic under the screen point that takes raycasts, on the front-most canvas with a GraphicRaycaster.
        internal static GameObject RaycastTopmost(Vector2 screenPoint)
        {
            var canvases = new List<Canvas>();
            foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID))
            {
                if (canvas.isRootCanvas && canvas.isActiveAndEnabled && canvas.GetComponent<GraphicRaycaster>() != null)
                {
                    canvases.Add(canvas);
                }
            }
            canvases.Sort((a, b) => b.sortingOrder.CompareTo(a.sortingOrder));
            foreach (Canvas canvas in canvases)
            {
                var drawn = new List<Graphic>();
                CollectGraphics(canvas.transform, drawn);
                for (int i = drawn.Count - 1; i >= 0; i--)
                {
                    if (drawn[i].Raycast(screenPoint, null) && !Clipped(drawn[i].transform, screenPoint))
                    {
                        return drawn[i].gameObject;
                    }
                }
            }
            return null;
        }

        private static void CollectGraphics(Transform node, List<Graphic> into)
        {
            if (!node.gameObject.activeInHierarchy)
            {
                return;
            }
            Graphic graphic = node.GetComponent<Graphic>();
            if (graphic != null)
            {
                into.Add(graphic);
            }
            for (int i = 0; i < node.childCount; i++)
            {
                CollectGraphics(node.GetChild(i), into);
            }
        }

        // Outside an enclosing RectMask2D the graphic cannot be hit.
        private static bool Clipped(Transform t, Vector2 screenPoint)
        {
            for (Transform up = t.parent; up != null; up = up.parent)
            {
                RectMask2D mask = up.GetComponent<RectMask2D>();
                if (mask != null && mask.isActiveAndEnabled && up is RectTransform rect
                    && !RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
