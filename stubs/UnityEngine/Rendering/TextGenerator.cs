// Stand-in for Unity's UnityEngine.TextGenerator: preferred text sizes from the stand-in's simple text measure, no glyphs.
namespace UnityEngine
{
    public struct TextGenerationSettings
    {
        public int fontSize;
        public Vector2 generationExtents;
    }

    public class TextGenerator
    {
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            return UI.TextMeasure.Preferred(str, settings.fontSize, settings.generationExtents.x).y;
        }
    }
}
