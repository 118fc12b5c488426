using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Vector3Int = Welremex.Vector3Int;

namespace Client.Rendering
{
    /// <summary>
    /// Draws the safe zone around each colony banner into the lighting command buffer.
    /// </summary>
    public static class BannerRenderer
    {
        static readonly List<(Vector3Int position, int radius)> banners = new List<(Vector3Int, int)>();

        public static bool HasBanner => banners.Count > 0;

        public static void ClearList()
        {
            banners.Clear();
        }

        public static void AddPosition(Vector3Int position, int radius)
        {
            banners.Add((position, radius));
        }

        /// <summary>
        /// One box of 2 * radius + 1 blocks per banner, skipped when outside the view.
        /// </summary>
        public static void RenderPass(Plane[] planes, CommandBuffer buffer, Vector3 playerPosition)
        {
            for (int i = 0; i < banners.Count; i++)
            {
                Bounds zone = new Bounds(FloatingOrigin.RealToFake(banners[i].position.Vector), Vector3.one * (2 * banners[i].radius + 1));
                if (!GeometryUtility.TestPlanesAABB(planes, zone))
                    continue;
                buffer.DrawMesh(GameManager.Instance.UnityCube, Matrix4x4.TRS(zone.center, Quaternion.identity, zone.size), GameManager.Instance.BannerRenderingMaterial);
            }
        }
    }
}
