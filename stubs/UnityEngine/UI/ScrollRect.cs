// Stand-in for Unity's UnityEngine.UI.ScrollRect: the normalized position moves the content against the viewport, and onValueChanged is raised in LateUpdate when the content moved or resized.
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        readonly Vector3[] contentCorners = new Vector3[4];
        readonly Vector3[] viewCorners = new Vector3[4];
        Vector4 previous;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public UnityEvent<Vector2> onValueChanged { get; } = new UnityEvent<Vector2>();

        public float verticalNormalizedPosition
        {
            get { return GetNormalized(1); }
            set { SetNormalized(value, 1); }
        }

        void UpdateCorners()
        {
            content.GetWorldCorners(contentCorners);
            (viewport != null ? viewport : (RectTransform)transform).GetWorldCorners(viewCorners);
        }

        float GetNormalized(int axis)
        {
            UpdateCorners();
            float contentSize = contentCorners[2][axis] - contentCorners[0][axis];
            float viewSize = viewCorners[2][axis] - viewCorners[0][axis];
            if (contentSize <= viewSize)
            {
                return viewCorners[0][axis] > contentCorners[0][axis] ? 1f : 0f;
            }
            return (viewCorners[0][axis] - contentCorners[0][axis]) / (contentSize - viewSize);
        }

        void SetNormalized(float value, int axis)
        {
            UpdateCorners();
            float hidden = contentCorners[2][axis] - contentCorners[0][axis] - (viewCorners[2][axis] - viewCorners[0][axis]);
            float offset = viewCorners[0][axis] - value * hidden - contentCorners[0][axis];
            float scale = content.parent != null ? content.parent.lossyScale[axis] : 1f;
            Vector2 position = content.anchoredPosition;
            position[axis] += offset / scale;
            content.anchoredPosition = position;
        }

        /// <summary>
        /// This stub only reports movement; Unity's ScrollRect also applies inertia and elastic
        /// pull-back here, but this stub never moves the content on its own.
        /// </summary>
        void LateUpdate()
        {
            if (content == null)
            {
                return;
            }
            UpdateCorners();
            Vector3 min = contentCorners[0] - viewCorners[0];
            Vector3 max = contentCorners[2] - viewCorners[2];
            Vector4 current = new Vector4(min.x, min.y, max.x, max.y);
            if (current != previous)
            {
                previous = current;
                onValueChanged.Invoke(new Vector2(GetNormalized(0), GetNormalized(1)));
            }
        }
    }
}
