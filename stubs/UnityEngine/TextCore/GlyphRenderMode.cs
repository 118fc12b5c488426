// Stand-in for Unity's UnityEngine.TextCore.LowLevel.GlyphRenderMode: the render mode a font asset is made with (no rasterizing).
namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SDFAA
    }
}
