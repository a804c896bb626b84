// Stand-in for the engine's rich-text UI package (not the real engine code): text components hold their text and settings; the input field keeps its text, focus and edit events.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Left,
        Center,
        Right,
        MidlineLeft,
        Bottom,
        BottomLeft
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text = string.Empty;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public float fontSizeMin;
        public float fontSizeMax;
        public bool enableAutoSizing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public bool richText = true;

        public void SetText(string sourceText)
        {
            text = sourceText;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            IntegerNumber
        }

        public enum LineType
        {
            SingleLine
        }

        [System.Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [System.Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [System.Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        private string _text = string.Empty;

        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public ContentType contentType;
        public LineType lineType;
        public int characterLimit;
        public bool richText = true;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();

        /// <summary>True between ActivateInputField and DeactivateInputField.</summary>
        public bool isFocused { get; private set; }

        /// <summary>Setting a different text (the host types it) runs onValueChanged; characterLimit
        /// cuts it and an IntegerNumber field keeps only a leading minus and digits.</summary>
        public string text
        {
            get { return _text; }
            set
            {
                string next = Validate(value ?? string.Empty);
                if (next == _text) return;
                SetTextWithoutNotify(next);
                onValueChanged.Invoke(next);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            _text = input ?? string.Empty;
            if (textComponent != null)
            {
                textComponent.text = _text;
            }
        }

        /// <summary>Focus, as a click into the field gives it: runs onSelect.</summary>
        public void ActivateInputField()
        {
            // Focus arrives at once in this stub. Unity's input field only requests activation
            // here and becomes focused during its next LateUpdate.
            if (isFocused || !interactable) return;
            isFocused = true;
            onSelect.Invoke(_text);
        }

        /// <summary>Focus leaves (Enter, a click elsewhere): runs onEndEdit, then onDeselect.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
            onDeselect.Invoke(_text);
        }

        private string Validate(string value)
        {
            if (contentType == ContentType.IntegerNumber)
            {
                var kept = new System.Text.StringBuilder();
                foreach (char c in value)
                {
                    if (char.IsDigit(c) || (c == '-' && kept.Length == 0))
                    {
                        kept.Append(c);
                    }
                }
                value = kept.ToString();
            }
            if (characterLimit > 0 && value.Length > characterLimit)
            {
                value = value.Substring(0, characterLimit);
            }
            return value;
        }
    }
}
