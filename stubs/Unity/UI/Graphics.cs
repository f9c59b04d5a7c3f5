// Stand-in for Unity's UnityEngine.UI graphics: Graphic, MaskableGraphic, Image, RawImage, RectMask2D
// (the engine cannot be had here). They hold their values; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;

        public virtual Color color { get => _color; set => _color = value; }
        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        // The nearest enabled canvas at or above this object.
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas found = t.GetComponent<Canvas>();
                    if (found != null && found.enabled)
                    {
                        return found;
                    }
                }
                return null;
            }
        }

        // Whether a pointer at screen point sp hits this graphic: inside its rect, and no CanvasGroup above blocks raycasts.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled || !raycastTarget || rectTransform == null)
            {
                return false;
            }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, sp, eventCamera, out Vector2 local))
            {
                return false;
            }
            if (!rectTransform.rect.Contains(local))
            {
                return false;
            }
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.blocksRaycasts)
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
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled,
        }

        public enum FillMethod
        {
            Radial360,
        }

        public enum Origin360 { Top }

        private float _fillAmount = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }

        // Sprite pixels per canvas unit, as Unity works it out.
        public float pixelsPerUnit
        {
            get
            {
                float spritePixelsPerUnit = sprite != null ? sprite.pixelsPerUnit : 100f;
                Canvas c = canvas;
                return spritePixelsPerUnit / (c != null ? c.referencePixelsPerUnit : 100f);
            }
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }

        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        // A sliced or tiled image wants its borders; a simple or filled one its sprite's size.
        public virtual float preferredWidth => PreferredSize(0);
        public virtual float preferredHeight => PreferredSize(1);

        private float PreferredSize(int axis)
        {
            Sprite s = sprite;
            if (s == null)
            {
                return 0f;
            }
            float ppu = pixelsPerUnit;
            if (type == Type.Sliced || type == Type.Tiled)
            {
                return (axis == 0 ? s.border.x + s.border.z : s.border.y + s.border.w) / ppu;
            }
            return (axis == 0 ? s.rect.width : s.rect.height) / ppu;
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    // Clips its children to its rect: nothing is drawn, but pointer events outside it do not reach them.
    public class RectMask2D : UIBehaviour
    {
    }
}
