// Stand-in for Unity's UnityEngine.UI.Text: keeps its text and settings; preferred sizes come from the stand-in's simple text measure, nothing is drawn.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        [SerializeField] int m_FontSize = 14;
        TextGenerator layoutGenerator;

        public string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }

        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        // The stand-in's canvases are never scaled, so one unit is one pixel.
        public float pixelsPerUnit => 1f;

        public TextGenerator cachedTextGeneratorForLayout => layoutGenerator ??= new TextGenerator();

        public float preferredHeight => cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(rectTransform.rect.width, 0f)));

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings { fontSize = m_FontSize, generationExtents = extents };
        }
    }
}
