// Stand-in for the Unity engine's TextMeshPro package (TMPro): text components, font assets and their enums.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    // Horizontal flags in the low byte, vertical ones above, as TMP numbers them.
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101,
        Center = 0x202,
        MidlineLeft = 0x1001, MidlineRight = 0x1004
    }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private Material m_sharedMaterial;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private bool m_enableAutoSizing;
        [SerializeField] private float m_fontSizeMin = 18f;
        [SerializeField] private float m_fontSizeMax = 72f;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;

        /// <summary>
        /// Setting text, like the other setters here, only stores the value in this stub, while
        /// TextMeshPro also marks the layout and vertices dirty so the text is rebuilt.
        /// </summary>
        public string text { get { return m_text; } set { m_text = value; } }
        public TMP_FontAsset font { get { return m_fontAsset; } set { m_fontAsset = value; } }
        public Material fontSharedMaterial { get { return m_sharedMaterial; } set { m_sharedMaterial = value; } }
        public float fontSize { get { return m_fontSize; } set { m_fontSize = value; } }
        public bool enableAutoSizing { get { return m_enableAutoSizing; } set { m_enableAutoSizing = value; } }
        public float fontSizeMin { get { return m_fontSizeMin; } set { m_fontSizeMin = value; } }
        public float fontSizeMax { get { return m_fontSizeMax; } set { m_fontSizeMax = value; } }
        public TextAlignmentOptions alignment { get { return m_textAlignment; } set { m_textAlignment = value; } }
        public FontStyles fontStyle { get { return m_fontStyle; } set { m_fontStyle = value; } }
        public TextWrappingModes textWrappingMode { get { return m_TextWrappingMode; } set { m_TextWrappingMode = value; } }
        public TextOverflowModes overflowMode { get { return m_overflowMode; } set { m_overflowMode = value; } }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
