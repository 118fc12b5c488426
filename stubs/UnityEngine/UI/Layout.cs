// Stand-in for Unity's UnityEngine.UI layout components (LayoutElement, VerticalLayoutGroup and its RectOffset padding, AspectRatioFitter): they keep their settings; no layout pass runs.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectOffset
    {
        public int left { get; }
        public int right { get; }
        public int horizontal => left + right;
    }
}

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; } = new RectOffset();
    }

    public class VerticalLayoutGroup : LayoutGroup
    {
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public float aspectRatio { get; set; } = 1f;
    }
}
