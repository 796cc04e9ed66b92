/*
 * Stand-in for TextMeshPro (TMPro): the text, input field and font types and the enums the plug-in
 * uses. Texts are kept, not drawn. Setting an input field's text calls its onValueChanged
 * listeners; Type enters characters one by one through onValidateInput and characterLimit, as
 * typing would.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, MidlineLeft, BottomLeft }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : Object
    {
        public Material material { get; set; } = new Material();
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_FaceDilate = 1;
        public static readonly int ID_OutlineWidth = 2;
        public static readonly int ID_OutlineColor = 3;
        public static readonly int ID_UnderlayColor = 4;
        public static readonly int ID_UnderlayOffsetX = 5;
        public static readonly int ID_UnderlayOffsetY = 6;
        public static readonly int ID_UnderlaySoftness = 7;
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public Vector4 margin { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public class OnChangeEvent : UnityEvent<string> { }
        private string _text = "";
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public OnValidateInput onValidateInput { get; set; }
        public int characterLimit { get; set; }
        public TMP_Text textComponent { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => _text;
            set
            {
                value = value ?? "";
                if (_text == value) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>
        /// Sets isFocused at once, while TextMeshPro only focuses the field on a later update.
        /// </summary>
        public void ActivateInputField() { isFocused = true; }

        /// <summary>Enters the characters as a player typing would; refused ones are left out.</summary>
        public void Type(string typed)
        {
            foreach (char c in typed)
            {
                if (characterLimit > 0 && _text.Length >= characterLimit) return;
                char kept = onValidateInput != null ? onValidateInput(_text, _text.Length, c) : c;
                if (kept != '\0') text = _text + kept;
            }
        }
    }
}
