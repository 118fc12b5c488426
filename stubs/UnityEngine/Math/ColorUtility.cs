// Stand-in for Unity's UnityEngine.ColorUtility: parses HTML colour strings (#RGB, #RRGGBB, #RRGGBBAA, names).
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString))
            {
                return false;
            }
            if (htmlString[0] != '#')
            {
                // Only the names below are recognised here, and any other name returns false.
                // Unity's parser accepts a longer list of colour names, such as orange or purple.
                switch (htmlString.ToLowerInvariant())
                {
                    case "red": color = Color.red; return true;
                    case "green": color = Color.green; return true;
                    case "blue": color = Color.blue; return true;
                    case "white": color = Color.white; return true;
                    case "black": color = Color.black; return true;
                    case "yellow": color = new Color(1f, 0.92156863f, 0.015686275f, 1f); return true;
                    case "cyan": color = new Color(0f, 1f, 1f, 1f); return true;
                    case "magenta": color = new Color(1f, 0f, 1f, 1f); return true;
                    case "grey":
                    case "gray": color = new Color(0.5f, 0.5f, 0.5f, 1f); return true;
                    default: return false;
                }
            }
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                string wide = "";
                foreach (char ch in hex)
                {
                    wide += new string(ch, 2);
                }
                hex = wide;
            }
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            {
                return false;
            }
            if (hex.Length == 6)
            {
                v = (v << 8) | 0xFF;
            }
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
