// Stand-in for TextMesh Pro's text components (TMP_Text, TextMeshProUGUI): they keep text, font, size and color; preferred sizes come from the stand-in's simple text measure, nothing is drawn.
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_text = "";

        public string text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        public void SetText(StringBuilder sourceText)
        {
            text = sourceText.ToString();
        }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            return TextMeasure.Preferred(text, fontSize, width);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
