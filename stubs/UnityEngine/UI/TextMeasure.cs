// Stand-in's text measure for UnityEngine.UI.Text and TextMesh Pro: no glyphs are read, a character is half the font size wide and a line 1.2 font sizes high.
using System;

namespace UnityEngine.UI
{
    internal static class TextMeasure
    {
        internal static Vector2 Preferred(string text, float fontSize, float wrapWidth)
        {
            float charWidth = fontSize * 0.5f;
            float width = 0f;
            int lines = 0;
            foreach (string line in (text ?? "").Split('\n'))
            {
                float lineWidth = line.Length * charWidth;
                int wrapped = wrapWidth > 0f && lineWidth > wrapWidth ? (int)Math.Ceiling(lineWidth / wrapWidth) : 1;
                lines += wrapped;
                width = Math.Max(width, wrapped > 1 ? wrapWidth : lineWidth);
            }
            return new Vector2(width, lines * fontSize * 1.2f);
        }
    }
}
