// Stand-in for Unity's UnityEngine.Canvas: holds its settings; a screen-space root canvas spans the screen.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        WorldSpace = 2
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }
}

namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        public void SetAlpha(float alpha)
        {
        }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }
}
