using Shared;
using UnityEngine;

namespace Welremex.AI.Areas
{
    /// <summary>
    /// A box of blocks, min and max included, with how it is drawn.
    /// </summary>
    public struct Area
    {
        public BoundsInt box;
        public EAreaMeshType meshType;
        public EServerAreaType areaType;
        public bool isActive;
        /// <summary>
        /// Also drawn as a filled box by FilledAreaRenderer.
        /// </summary>
        public bool isFilled;
        public Color color;

        public Area(BoundsInt box, EAreaMeshType meshType, EServerAreaType areaType, bool isActive, bool isFilled, Color color)
        {
            this.box = box;
            this.meshType = meshType;
            this.areaType = areaType;
            this.isActive = isActive;
            this.isFilled = isFilled;
            this.color = color;
        }

        public bool Contains(Vector3Int position)
        {
            return position >= box.min && position <= box.max;
        }
    }
}
