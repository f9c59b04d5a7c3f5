// Stand-in for TextMeshPro (TMPro: TMP_Text, TextMeshProUGUI, TMP_FontAsset, TMP_InputField and their enums): the engine cannot be had here.
// Nothing is drawn; text sizes are estimated from the characters and the font size (about half an em per Latin letter, a full
// em per CJK or Hangul character, 1.2 em per line).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// TextMeshPro declares more members in these enums than this stub does; the values declared
    /// here match TextMeshPro's.
    /// </summary>
    public enum HorizontalAlignmentOptions
    {
        Left = 0x1, Center = 0x2,
    }

    public enum VerticalAlignmentOptions
    {
        Top = 0x100, Middle = 0x200, Bottom = 0x400, Geometry = 0x1000,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = HorizontalAlignmentOptions.Left | VerticalAlignmentOptions.Top,
        Top = HorizontalAlignmentOptions.Center | VerticalAlignmentOptions.Top,
        Center = HorizontalAlignmentOptions.Center | VerticalAlignmentOptions.Middle,
        BottomLeft = HorizontalAlignmentOptions.Left | VerticalAlignmentOptions.Bottom,
        MidlineLeft = HorizontalAlignmentOptions.Left | VerticalAlignmentOptions.Geometry,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0x0, Bold = 0x1, LowerCase = 0x8, UpperCase = 0x10, SmallCaps = 0x20,
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
        PreserveWhitespace = 2,
    }

    public class TMP_Asset : ScriptableObject
    {
    }

    public class TMP_FontAsset : TMP_Asset
    {
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset s_default;

        // TextMeshPro's own default font; a destroyed one is made again.
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_default == null)
                {
                    s_default = ScriptableObject.CreateInstance<TMP_FontAsset>();
                    s_default.name = "LiberationSans SDF";
                }
                return s_default;
            }
        }

        /// <summary>
        /// In TextMeshPro this value is public and comes from the settings asset; here it is
        /// internal and fixed at 36.
        /// </summary>
        internal static float defaultFontSize => 36f;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex s_tag = new Regex(@"<\/?[a-zA-Z#][^<>]*>", RegexOptions.Compiled);
        private static readonly Regex s_nobr = new Regex(@"<nobr>(.*?)</nobr>", RegexOptions.Compiled | RegexOptions.Singleline);

        private string _text = "";
        private float _fontSize = TMP_Settings.defaultFontSize;
        private TMP_FontAsset _font;
        private TextWrappingModes _wrapping = TextWrappingModes.Normal;

        public virtual string text { get => _text; set => _text = value; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }

        /// <summary>
        /// Here the setter only stores the value; TextMeshPro also marks the text's mesh and layout
        /// for rebuilding, and so do its other property setters.
        /// </summary>
        public float fontSize
        {
            get => _fontSize;
            set => _fontSize = value;
        }

        public TMP_FontAsset font
        {
            get
            {
                if (_font == null)
                {
                    _font = TMP_Settings.defaultFontAsset;
                }
                return _font;
            }
            set => _font = value;
        }

        public TextWrappingModes textWrappingMode { get => _wrapping; set => _wrapping = value; }

        public bool enableWordWrapping
        {
            get => _wrapping == TextWrappingModes.Normal || _wrapping == TextWrappingModes.PreserveWhitespace;
            set => _wrapping = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public virtual float preferredWidth => GetPreferredValues().x;
        public virtual float preferredHeight => GetPreferredValues().y;

        public Vector2 GetPreferredValues() =>
            GetPreferredValues(_text, rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity);

        // Width without wrapping; height with wrapping at the given width (less the margins) when wrapping is on.
        private Vector2 GetPreferredValues(string sourceText, float width)
        {
            float size = enableAutoSizing ? fontSizeMax : _fontSize;
            var key = new MeasureKey(sourceText, enableWordWrapping ? width : 0f, size, margin, enableWordWrapping, richText, fontStyle,
                characterSpacing, lineSpacing);
            if (_measured.HasValue && _measured.Value.key.Equals(key))
            {
                return _measured.Value.size;
            }
            Vector2 result = Estimate(sourceText, width, size);
            _measured = (key, result);
            return result;
        }

        private readonly record struct MeasureKey(string Text, float Width, float Size, Vector4 Margin, bool Wrap, bool Rich,
            FontStyles Style, float CharacterSpacing, float LineSpacing);

        [NonSerialized] private (MeasureKey key, Vector2 size)? _measured;

        private Vector2 Estimate(string sourceText, float width, float size)
        {
            string parsed = Parse(sourceText);
            float horizontalMargins = margin.x + margin.z;
            float verticalMargins = margin.y + margin.w;
            float wrapWidth = enableWordWrapping && width > horizontalMargins ? width - horizontalMargins : float.PositiveInfinity;
            Measure(parsed, size, float.PositiveInfinity, out float textWidth, out _);
            Measure(parsed, size, wrapWidth, out _, out float textHeight);
            return new Vector2(textWidth + horizontalMargins, textHeight + verticalMargins);
        }

        // With auto-sizing on, the font size settles on the largest size (within min..max) that fits the rect.
        internal void UpdateAutoSize()
        {
            RectTransform rect = rectTransform;
            if (!enableAutoSizing || rect == null)
            {
                return;
            }
            float width = rect.rect.width - margin.x - margin.z;
            float height = rect.rect.height - margin.y - margin.w;
            if (width <= 0f || height <= 0f)
            {
                return;
            }
            // The same key, with the rect's height for the size and the size range for the margin.
            var key = new MeasureKey(_text, width, height, new Vector4(fontSizeMin, fontSizeMax), enableWordWrapping, richText,
                fontStyle, characterSpacing, lineSpacing);
            if (_autoSized.HasValue && _autoSized.Value.key.Equals(key))
            {
                _fontSize = _autoSized.Value.size;
                return;
            }
            string parsed = Parse(_text);
            float low = Mathf.Min(fontSizeMin, fontSizeMax);
            float high = fontSizeMax;
            if (Fits(parsed, high, width, height))
            {
                low = high;
            }
            for (int i = 0; i < 20 && high - low > 0.05f; i++)
            {
                float middle = (low + high) * 0.5f;
                if (Fits(parsed, middle, width, height)) low = middle;
                else high = middle;
            }
            _fontSize = low;
            _autoSized = (key, low);
        }

        [NonSerialized] private (MeasureKey key, float size)? _autoSized;

        // What the layout and the auto-size depend on (see LayoutRebuilder's signature).
        internal void AddSignature(ref HashCode hash)
        {
            hash.Add(_text);
            hash.Add(_fontSize);
            hash.Add(enableAutoSizing);
            hash.Add(fontSizeMin);
            hash.Add(fontSizeMax);
            hash.Add(_wrapping);
            hash.Add(margin);
            hash.Add(fontStyle);
            hash.Add(richText);
            hash.Add(characterSpacing);
            hash.Add(lineSpacing);
        }

        private bool Fits(string parsed, float size, float width, float height)
        {
            Measure(parsed, size, enableWordWrapping ? width : float.PositiveInfinity, out float textWidth, out float textHeight);
            return textWidth <= width + 0.01f && textHeight <= height + 0.01f;
        }

        private string Parse(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return "";
            }
            string result = source;
            if (richText)
            {
                // Spaces inside <nobr> do not break the line.
                result = s_nobr.Replace(result, m => m.Groups[1].Value.Replace(' ', '\u00A0'));
                result = Regex.Replace(result, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
                // While measuring, this stub drops anything shaped like a tag; TextMeshPro removes
                // only the tags it recognises and shows any other tag as text.
                result = s_tag.Replace(result, "");
            }
            result = result.Replace("\\n", "\n");
            if ((fontStyle & FontStyles.UpperCase) != 0 || (fontStyle & FontStyles.SmallCaps) != 0)
            {
                result = result.ToUpperInvariant();
            }
            else if ((fontStyle & FontStyles.LowerCase) != 0)
            {
                result = result.ToLowerInvariant();
            }
            return result;
        }

        private void Measure(string parsed, float size, float wrapWidth, out float width, out float height)
        {
            width = 0f;
            int lines = 0;
            foreach (string paragraph in parsed.Split('\n'))
            {
                foreach (float lineWidth in WrapLines(paragraph, size, wrapWidth))
                {
                    width = Mathf.Max(width, lineWidth);
                    lines++;
                }
            }
            float lineHeight = size * 1.2f;
            height = lines * lineHeight + Mathf.Max(0, lines - 1) * lineSpacing * 0.01f * size;
            if (string.IsNullOrEmpty(parsed))
            {
                height = 0f;
            }
        }

        // The widths of the lines one paragraph wraps into (greedy, breaking at spaces and between CJK characters).
        private IEnumerable<float> WrapLines(string paragraph, float size, float wrapWidth)
        {
            float spaceWidth = Advance(' ', size);
            float line = 0f;
            bool lineHasContent = false;
            foreach (string word in SplitWords(paragraph))
            {
                if (word.Length == 0)
                {
                    line += spaceWidth;
                    continue;
                }
                float wordWidth = 0f;
                foreach (char c in word)
                {
                    wordWidth += Advance(c, size);
                }
                float withSpace = lineHasContent && !IsWide(word[0]) ? line + spaceWidth + wordWidth : line + wordWidth;
                if (lineHasContent && withSpace > wrapWidth)
                {
                    yield return line;
                    line = wordWidth;
                }
                else
                {
                    line = withSpace;
                }
                lineHasContent = true;
            }
            yield return line;
        }

        // Words split at spaces; each CJK or Hangul character outside nobr may stand alone.
        private static IEnumerable<string> SplitWords(string paragraph)
        {
            foreach (string part in paragraph.Split(' '))
            {
                if (part.Length > 1 && part.IndexOf('\u00A0') < 0 && IsWide(part[0]))
                {
                    foreach (char c in part)
                    {
                        yield return c.ToString();
                    }
                }
                else
                {
                    yield return part;
                }
            }
        }

        private static bool IsWide(char c) =>
            (c >= '\u1100' && c <= '\u11FF') || (c >= '\u2E80' && c <= '\u9FFF') || (c >= '\uAC00' && c <= '\uD7A3')
            || (c >= '\uF900' && c <= '\uFAFF') || (c >= '\uFF00' && c <= '\uFFEF');

        private float Advance(char c, float size)
        {
            float em = c == ' ' || c == '\u00A0' ? 0.25f
                : IsWide(c) ? 1f
                : char.IsUpper(c) ? 0.62f
                : char.IsDigit(c) ? 0.55f
                : 0.5f;
            if ((fontStyle & FontStyles.Bold) != 0)
            {
                em *= 1.07f;
            }
            return (em + characterSpacing * 0.01f) * size;
        }
    }

    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    public class TMP_InputField : Selectable, ISubmitHandler, IPointerClickHandler
    {
        public enum LineType
        {
            SingleLine,
            MultiLineNewline,
        }

        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        private string _text = "";
        private TMP_Text _textComponent;
        private Graphic _placeholder;
        private TMP_FontAsset _fontAsset;
        private float _pointSize;
        private int _characterLimit;

        public RectTransform textViewport { get; set; }
        public LineType lineType { get; set; } = LineType.SingleLine;
        public bool isFocused { get; private set; }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public string text
        {
            get => _text;
            set => SetText(value, true);
        }

        public TMP_Text textComponent
        {
            get => _textComponent;
            set
            {
                _textComponent = value;
                UpdateLabel();
            }
        }

        public Graphic placeholder
        {
            get => _placeholder;
            set
            {
                _placeholder = value;
                UpdateLabel();
            }
        }

        // Longer text is cut to the limit; 0 means no limit.
        public int characterLimit
        {
            get => _characterLimit;
            set
            {
                _characterLimit = Math.Max(0, value);
                if (_characterLimit > 0 && _text.Length > _characterLimit)
                {
                    SetText(_text.Substring(0, _characterLimit), true);
                }
            }
        }

        public TMP_FontAsset fontAsset
        {
            get => _fontAsset;
            set
            {
                _fontAsset = value;
                if (_textComponent != null) _textComponent.font = value;
                if (_placeholder is TMP_Text placeholderText) placeholderText.font = value;
            }
        }

        public float pointSize
        {
            get => _pointSize;
            set
            {
                _pointSize = Mathf.Max(0f, value);
                if (_textComponent != null) _textComponent.fontSize = _pointSize;
                if (_placeholder is TMP_Text placeholderText) placeholderText.fontSize = _pointSize;
            }
        }

        private void SetText(string value, bool sendCallback)
        {
            value ??= "";
            value = value.Replace("\0", string.Empty);
            if (lineType == LineType.SingleLine)
            {
                value = value.Replace("\r", "").Replace("\n", "");
            }
            if (_characterLimit > 0 && value.Length > _characterLimit)
            {
                value = value.Substring(0, _characterLimit);
            }
            if (value == _text)
            {
                return;
            }
            _text = value;
            UpdateLabel();
            if (sendCallback)
            {
                onValueChanged.Invoke(_text);
            }
        }

        private void UpdateLabel()
        {
            if (_textComponent != null)
            {
                _textComponent.text = _text;
            }
            if (_placeholder != null)
            {
                _placeholder.enabled = string.IsNullOrEmpty(_text);
            }
        }

        /// <summary>
        /// This stub sets focus at once; TextMeshPro defers activation to its next update, so
        /// isFocused only turns true a frame later there.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || isFocused)
            {
                return;
            }
            isFocused = true;
        }

        /// <summary>
        /// The clearSelection argument is ignored in this stub.
        /// </summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        /// <summary>
        /// Unlike TMP_InputField, neither override calls the Selectable base method, so the
        /// selectable's own selection state is not updated here.
        /// </summary>
        public override void OnSelect(BaseEventData eventData) => ActivateInputField();

        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                ActivateInputField();
            }
        }

        // Enter on a single-line field submits it and ends editing.
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            if (isFocused && lineType != LineType.MultiLineNewline)
            {
                onSubmit.Invoke(_text);
                DeactivateInputField();
            }
            else
            {
                ActivateInputField();
            }
        }

        // Host side: types the characters into the focused field as a user would ('\b' deletes, '\n' submits).
        public void ProcessTyping(string characters)
        {
            if (!isFocused || characters == null)
            {
                return;
            }
            foreach (char c in characters)
            {
                if (c == '\b')
                {
                    if (_text.Length > 0) SetText(_text.Substring(0, _text.Length - 1), true);
                }
                else if (c == '\n' && lineType != LineType.MultiLineNewline)
                {
                    OnSubmit(null);
                    return;
                }
                else if (_characterLimit == 0 || _text.Length < _characterLimit)
                {
                    SetText(_text + c, true);
                }
            }
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}
