// Stand-in for TextMesh Pro (TMPro): base of the text components; holds the text and its settings, no drawing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected Vector4 m_margin;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [SerializeField] protected bool m_isRightToLeft;

        public virtual string text
        {
            get => m_text;
            set => m_text = value;
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set => m_fontAsset = value;
        }

        public float fontSize
        {
            get => m_fontSize;
            set => m_fontSize = value;
        }

        public float lineSpacing
        {
            get => m_lineSpacing;
            set => m_lineSpacing = value;
        }

        public TextAlignmentOptions alignment
        {
            get => m_textAlignment;
            set => m_textAlignment = value;
        }

        public virtual Vector4 margin
        {
            get => m_margin;
            set => m_margin = value;
        }

        public int maxVisibleCharacters
        {
            get => m_maxVisibleCharacters;
            set => m_maxVisibleCharacters = value;
        }

        public bool isRightToLeftText
        {
            get => m_isRightToLeft;
            set => m_isRightToLeft = value;
        }

        // The alpha of the colour.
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

        public void SetText(string sourceText)
        {
            text = sourceText;
        }
    }
}
