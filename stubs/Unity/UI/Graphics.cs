// Stand-in for Unity's UnityEngine.UI graphics: Graphic, MaskableGraphic, Image, RawImage, RectMask2D, Mask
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
        public Vector4 raycastPadding { get; set; }
        public virtual Material material { get; set; }
        public virtual Texture mainTexture => null;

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

        public virtual void SetAllDirty() { }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetNativeSize() { }

        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { }
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { }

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
            Rect r = rectTransform.rect;
            r = Rect.MinMaxRect(r.xMin - raycastPadding.x, r.yMin - raycastPadding.y, r.xMax + raycastPadding.z, r.yMax + raycastPadding.w);
            if (!r.Contains(local))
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
        public bool maskable { get; set; } = true;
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
            Horizontal,
            Vertical,
            Radial90,
            Radial180,
            Radial360,
        }

        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }
        public enum Origin180 { Bottom, Left, Top, Right }
        public enum Origin360 { Bottom, Right, Top, Left }

        private float _fillAmount = 1f;

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool useSpriteMesh { get; set; }
        public float alphaHitTestMinimumThreshold { get; set; }

        private Sprite activeSprite => overrideSprite != null ? overrideSprite : sprite;

        public override Texture mainTexture => activeSprite != null ? activeSprite.texture : null;

        public bool hasBorder => activeSprite != null && activeSprite.border.sqrMagnitude > 0f;

        // Sprite pixels per canvas unit, as Unity works it out.
        public float pixelsPerUnit
        {
            get
            {
                float spritePixelsPerUnit = activeSprite != null ? activeSprite.pixelsPerUnit : 100f;
                Canvas c = canvas;
                float reference = c != null ? c.referencePixelsPerUnit : 100f;
                return spritePixelsPerUnit / reference * pixelsPerUnitMultiplier;
            }
        }

        public override void SetNativeSize()
        {
            if (activeSprite == null || rectTransform == null)
            {
                return;
            }
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = activeSprite.rect.size / pixelsPerUnit;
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
            Sprite s = activeSprite;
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
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public override Texture mainTexture => texture;

        public override void SetNativeSize()
        {
            if (texture == null || rectTransform == null)
            {
                return;
            }
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(texture.width * uvRect.width, texture.height * uvRect.height);
        }
    }

    // Clips its children to its rect (nothing is drawn here, so it only keeps its settings).
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }

        public RectTransform rectTransform => transform as RectTransform;
        public Rect canvasRect => rectTransform != null ? rectTransform.rect : default;
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
        public Graphic graphic => GetComponent<Graphic>();
    }
}
