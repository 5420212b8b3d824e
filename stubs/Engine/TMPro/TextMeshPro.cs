// Stand-in for the engine's text library: a text graphic, a font asset, its settings and an
// input field whose events fire as the text library fires them.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public sealed class TMP_FontAsset : Object
    {
    }

    public sealed class TMP_Settings
    {
        public static TMP_Settings instance { get; set; }
        /// <summary>
        /// Settable here, while in the text library defaultFontAsset is read-only and comes from
        /// the settings asset.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TMP_FontAsset font { get; set; }
    }

    public class TMP_InputField : Selectable
    {
        private string m_text = "";

        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onSelect { get; } = new UnityEvent<string>();
        public UnityEvent<string> onDeselect { get; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();
        public TextMeshProUGUI textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }

        // Setting the text trims it to the limit and raises onValueChanged when it changes.
        public string text
        {
            get { return m_text; }
            set
            {
                string next = value ?? "";
                if (characterLimit > 0 && next.Length > characterLimit)
                {
                    next = next.Substring(0, characterLimit);
                }

                if (next == m_text)
                {
                    return;
                }

                m_text = next;
                if (textComponent != null)
                {
                    textComponent.text = next;
                }

                onValueChanged.Invoke(next);
            }
        }
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 4097,
        Center = 514,
        Right = 4100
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
}
