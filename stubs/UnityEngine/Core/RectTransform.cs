// Stand-in for Unity's UnityEngine.RectTransform: anchors, pivot and size as stored values, rect and corners computed from them.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Stores anchors, pivot, size delta and anchored position, and works out rect and local
    /// position from the parent's rect on each read. Loop.DimensionsChanged is called only when
    /// sizeDelta, SetInsetAndSizeFromParentEdge, SetSizeWithCurrentAnchors or offsetMax changes the
    /// rect's size.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Edge
        {
            Left,
            Right,
            Top,
            Bottom
        }

        public enum Axis
        {
            Horizontal,
            Vertical
        }

        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchoredPosition;
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        [SerializeField] float m_PosZ;

        Rect ParentRect
        {
            get
            {
                if (parentT is RectTransform p)
                {
                    return p.rect;
                }
                Canvas canvas = go.GetComponent<Canvas>();
                return canvas != null && canvas.renderMode != RenderMode.WorldSpace ? new Rect(0f, 0f, Screen.width, Screen.height) : Rect.zero;
            }
        }

        Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                Vector2 anchor = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
                return p.position + Vector2.Scale(anchor, p.size);
            }
        }

        internal override Vector3 LocalPos
        {
            get
            {
                Vector2 p = AnchorReference + m_AnchoredPosition;
                return new Vector3(p.x, p.y, m_PosZ);
            }
            set
            {
                m_AnchoredPosition = (Vector2)value - AnchorReference;
                m_PosZ = value.z;
            }
        }

        void Resize(Action change)
        {
            Vector2 before = rect.size;
            change();
            if (rect.size != before)
            {
                Loop.DimensionsChanged(this);
            }
        }

        /// <summary>
        /// Unlike Unity, anchorMin and anchorMax have no setters, and pivot is not exposed.
        /// </summary>
        public Vector2 anchorMin => m_AnchorMin;
        public Vector2 anchorMax => m_AnchorMax;
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => Resize(() => m_SizeDelta = value); }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                // A root with a screen-space Canvas always takes the screen size, whatever
                // sizeDelta holds.
                if (parentT == null && go.GetComponent<Canvas>() is Canvas canvas && canvas.renderMode != RenderMode.WorldSpace)
                {
                    size = new Vector2(Screen.width, Screen.height);
                }
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }

        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                Resize(() => m_SizeDelta += offset);
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            Resize(() =>
            {
                m_AnchorMin[axis] = anchor;
                m_AnchorMax[axis] = anchor;
                m_SizeDelta[axis] = size;
            });
            m_AnchoredPosition[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Resize(() => m_SizeDelta[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]));
        }
    }
}
