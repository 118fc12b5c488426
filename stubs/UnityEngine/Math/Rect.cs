// Stand-in for Unity's UnityEngine.Rect: 2D rectangle value type.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Rect
    {
        float m_XMin;
        float m_YMin;
        float m_Width;
        float m_Height;

        public Rect(float x, float y, float width, float height)
        {
            m_XMin = x;
            m_YMin = y;
            m_Width = width;
            m_Height = height;
        }

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y)
        {
        }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        /// <summary>
        /// In this stub width and height are read-only, and so are position and size below, whereas
        /// Unity's Rect lets each be set. Use Set or the min and max setters instead.
        /// </summary>
        public float width => m_Width;
        public float height => m_Height;
        public Vector2 position => new Vector2(m_XMin, m_YMin);
        public Vector2 size => new Vector2(m_Width, m_Height);
        public Vector2 min { get => new Vector2(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
        public Vector2 max { get => new Vector2(xMax, yMax); set { xMax = value.x; yMax = value.y; } }
        public float xMin { get => m_XMin; set { float old = xMax; m_XMin = value; m_Width = old - m_XMin; } }
        public float yMin { get => m_YMin; set { float old = yMax; m_YMin = value; m_Height = old - m_YMin; } }
        public float xMax { get => m_Width + m_XMin; set => m_Width = value - m_XMin; }
        public float yMax { get => m_Height + m_YMin; set => m_Height = value - m_YMin; }

        public void Set(float x, float y, float width, float height)
        {
            m_XMin = x;
            m_YMin = y;
            m_Width = width;
            m_Height = height;
        }

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
    }
}
