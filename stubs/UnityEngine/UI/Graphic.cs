// Stand-in for Unity's UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RawImage): they keep their color, material and picture; a cross fade sets its end alpha at once; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;

        public Material material { get; set; }

        public RectTransform rectTransform => (RectTransform)transform;

        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            GetComponent<CanvasRenderer>().SetAlpha(alpha);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}
