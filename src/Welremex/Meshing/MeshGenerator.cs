/*
 * Builds outline meshes around a Bounds box whose min and max are widened by half a unit per side,
 * so both lie on block faces. Frame2D makes a flat rectangular ring on the top layer of the box,
 * and Frame3D makes a 48-vertex outline that mixes outer and inner extents on every axis. Each
 * Make call fills a shared static vertex array, pairs it with a fixed index table, recalculates
 * normals and uploads with UploadMeshData(true). The returned mesh can then be drawn, but its data
 * is no longer readable from script.
 */
using Welremex;
using System;
using UnityEngine;

namespace Welremex.Meshing
{
    public static class MeshGenerator
    {
        /// <summary>
        /// Uses 16 vertices: 0-7 trace the outer rectangle at two heights, and 8-15 trace the inner
        /// rectangle, inset by width, at the same heights.
        /// </summary>
        public static class Frame2D
        {
            /// <summary>
            /// 32 triangles, two per quad: the four outer walls, the four inner walls, the top band
            /// between outer and inner top edges, then the bottom band.
            /// </summary>
            private static readonly int[] triangles = new int[] { 0, 1, 2, 3, 2, 1, 2, 4, 0, 4, 2, 6, 6, 5, 4, 5, 6, 7, 1, 5, 3, 7, 3, 5, 10, 9, 8, 9, 10, 11, 8, 12, 10, 14, 10, 12, 12, 13, 14, 15, 14, 13, 11, 13, 9, 13, 11, 15, 3, 10, 2, 10, 3, 11, 2, 10, 6, 14, 6, 10, 6, 15, 7, 15, 6, 14, 7, 15, 3, 11, 3, 15, 0, 8, 1, 9, 1, 8, 4, 8, 0, 8, 4, 12, 5, 13, 4, 12, 4, 13, 9, 13, 1, 5, 1, 13 };

            /// <summary>
            /// Scratch vertices, overwritten on every Make call before they are handed to the new
            /// mesh.
            /// </summary>
            private static readonly Vector3[] ver = new Vector3[16];

            /// <summary>
            /// Width sets both the band's height and how far the inner rectangle sits inside the
            /// outer one; margin pulls the outer rectangle in from the block faces. Example: min
            /// (0,0,0), max (3,2,3), width 0.2, margin 0.05 gives outer x and z from -0.45 to 3.45
            /// and inner from -0.25 to 3.25. The height runs from 1.5 to 1.699 on the outer edge
            /// and to 1.7 on the inner edge.
            /// </summary>
            public static Mesh Make(Bounds box, float width, float margin)
            {
                Vector3 min = box.min;
                Vector3 max = box.max;
                float lowX = min.x - 0.5f + margin;
                float highX = max.x + 0.5f - margin;
                // The ring sits on the lower face of the top block layer, at max.y - 0.5; min.y
                // plays no part.
                float bottom = max.y - 0.5f;
                float y = max.y - 0.5f + width;
                float lowZ = min.z - 0.5f + margin;
                float highZ = max.z + 0.5f - margin;
                // Lowers the outer top by 0.001; the later += 0.001 restores it for the inner
                // ring, so the top band's inner edge is slightly higher than its outer edge.
                y -= 0.001f;
                ver[0] = new Vector3(lowX, bottom, lowZ);
                ver[1] = new Vector3(lowX, bottom, highZ);
                ver[2] = new Vector3(lowX, y, lowZ);
                ver[3] = new Vector3(lowX, y, highZ);
                ver[4] = new Vector3(highX, bottom, lowZ);
                ver[5] = new Vector3(highX, bottom, highZ);
                ver[6] = new Vector3(highX, y, lowZ);
                ver[7] = new Vector3(highX, y, highZ);
                // Insets the inner ring by width on each side; inner corners stay inside the outer
                // ones only while 2 * width is less than the outer span on that axis.
                lowX += width;
                highX -= width;
                lowZ += width;
                highZ -= width;
                y += 0.001f;
                ver[8] = new Vector3(lowX, bottom, lowZ);
                ver[9] = new Vector3(lowX, bottom, highZ);
                ver[10] = new Vector3(lowX, y, lowZ);
                ver[11] = new Vector3(lowX, y, highZ);
                ver[12] = new Vector3(highX, bottom, lowZ);
                ver[13] = new Vector3(highX, bottom, highZ);
                ver[14] = new Vector3(highX, y, lowZ);
                ver[15] = new Vector3(highX, y, highZ);
                Mesh mesh = new Mesh
                {
                    vertices = MeshGenerator.Frame2D.ver,
                    triangles = MeshGenerator.Frame2D.triangles
                };
                // Normals must be computed before UploadMeshData(true), which marks the mesh data
                // no longer readable.
                mesh.RecalculateNormals();
                mesh.UploadMeshData(true);

                return mesh;
            }
        }

        /// <summary>
        /// 48 vertices in four y layers: 0-7 at outerLowY, 8-23 at innerLowY, 24-31 at outerHighY
        /// and 32-47 at innerHighY.
        /// </summary>
        public static class Frame3D
        {
            static Frame3D()
            {
                // The indices are written 1-based (1 to 48), and the loop below shifts them to
                // 0-based (0 to 47) to match ver, so any entry added to this table must also be
                // 1-based.
                triangles = new int[] { 3, 2, 1, 7, 6, 5, 4, 8, 2, 1, 5, 3, 23, 11, 24, 14, 20, 13, 12, 18, 14, 11, 22, 21, 1, 21, 7, 19, 16, 8, 17, 10, 2, 24, 9, 1, 14, 5, 6, 13, 3, 5, 11, 4, 3, 4, 14, 6, 27, 26, 25, 31, 30, 29, 28, 32, 26, 25, 29, 27, 47, 35, 48, 38, 44, 37, 36, 42, 38, 35, 46, 45, 25, 45, 46, 43, 40, 32, 41, 34, 26, 48, 33, 25, 38, 29, 30, 37, 27, 29, 35, 28, 27, 28, 38, 30, 39, 21, 9, 24, 39, 9, 10, 43, 23, 17, 40, 10, 16, 41, 18, 19, 34, 16, 15, 48, 20, 45, 15, 22, 43, 12, 23, 12, 42, 17, 46, 11, 21, 11, 44, 24, 13, 45, 22, 48, 13, 20, 41, 14, 18, 14, 47, 19, 3, 4, 2, 7, 8, 6, 4, 6, 8, 1, 7, 5, 23, 12, 11, 14, 19, 20, 12, 17, 18, 11, 13, 22, 15, 7, 22, 1, 9, 21, 21, 22, 7, 8, 7, 20, 20, 19, 8, 7, 15, 20, 2, 8, 18, 18, 17, 2, 8, 16, 18, 1, 2, 23, 23, 24, 1, 2, 10, 23, 14, 13, 5, 13, 11, 3, 11, 12, 4, 4, 12, 14, 27, 28, 26, 31, 32, 30, 28, 30, 32, 25, 31, 29, 47, 36, 35, 38, 43, 44, 36, 41, 42, 35, 37, 46, 39, 31, 46, 25, 33, 45, 46, 31, 25, 32, 31, 44, 44, 43, 32, 31, 39, 44, 26, 32, 42, 42, 41, 26, 32, 40, 42, 25, 26, 47, 47, 48, 25, 26, 34, 47, 38, 37, 29, 37, 35, 27, 35, 36, 28, 28, 36, 38, 39, 46, 21, 24, 44, 39, 10, 40, 43, 17, 42, 40, 16, 34, 41, 19, 47, 34, 15, 33, 48, 45, 33, 15, 43, 38, 12, 12, 38, 42, 46, 37, 11, 11, 37, 44, 13, 35, 45, 48, 35, 13, 41, 36, 14, 14, 36, 47 };
                ver = new Vector3[48];
                for (int i = 0; i < triangles.Length; i++)
                {
                    triangles[i]--;
                }
            }

            private static readonly int[] triangles;
            private static readonly Vector3[] ver;

            /// <summary>
            /// Outer faces sit 0.5 + margin outside the box corners. Inner faces sit inside the
            /// block faces by 1% of the box span on that axis, clamped to 0.12..0.2, so the
            /// outer-to-inner depth is that clamped value plus margin. Example: min (0,0,0), max
            /// (4,2,20) with the default margin gives outer x from -0.49 to 4.49. The x span of 4
            /// clamps 0.04 up to 0.12, so inner x runs from -0.38 to 4.38; the z span of 20 gives
            /// 0.2, so inner z runs from -0.3 to 20.3.
            /// </summary>
            public static Mesh Make(Bounds box, float margin = -0.01f)
            {
                Vector3 min = box.min;
                Vector3 max = box.max;
                // With margin 0 the outer faces would lie exactly on the block faces; the default
                // -0.01 puts them 0.01 inside.
                margin += 0.5f;
                float outerLowX = min.x - margin;
                float innerLowX = min.x - 0.5f + Math.Clamp(0.01f * (max.x - min.x), 0.12f, 0.2f);
                float innerHighX = max.x + 0.5f - Math.Clamp(0.01f * (max.x - min.x), 0.12f, 0.2f);
                float outerHighX = max.x + margin;
                float outerLowY = min.y - margin;
                float innerLowY = min.y - 0.5f + Math.Clamp(0.01f * (max.y - min.y), 0.12f, 0.2f);
                float innerHighY = max.y + 0.5f - Math.Clamp(0.01f * (max.y - min.y), 0.12f, 0.2f);
                float outerHighY = max.y + margin;
                float outerLowZ = min.z - margin;
                float innerLowZ = min.z - 0.5f + Math.Clamp(0.01f * (max.z - min.z), 0.12f, 0.2f);
                float innerHighZ = max.z + 0.5f - Math.Clamp(0.01f * (max.z - min.z), 0.12f, 0.2f);
                float outerHighZ = max.z + margin;
                // Bottom layer: 0, 1, 6 and 7 are the outer corners and 2 to 5 the inner corners.
                ver[0] = new Vector3(outerLowX, outerLowY, outerHighZ);
                ver[1] = new Vector3(outerHighX, outerLowY, outerHighZ);
                ver[2] = new Vector3(innerLowX, outerLowY, innerHighZ);
                ver[3] = new Vector3(innerHighX, outerLowY, innerHighZ);
                ver[4] = new Vector3(innerLowX, outerLowY, innerLowZ);
                ver[5] = new Vector3(innerHighX, outerLowY, innerLowZ);
                ver[6] = new Vector3(outerLowX, outerLowY, outerLowZ);
                ver[7] = new Vector3(outerHighX, outerLowY, outerLowZ);
                // In the innerLowY layer, 8, 9, 14 and 15 are outer corners, 10 to 13 are inner
                // corners, and 16 to 23 each mix one outer and one inner coordinate.
                ver[8] = new Vector3(outerLowX, innerLowY, outerHighZ);
                ver[9] = new Vector3(outerHighX, innerLowY, outerHighZ);
                ver[10] = new Vector3(innerLowX, innerLowY, innerHighZ);
                ver[11] = new Vector3(innerHighX, innerLowY, innerHighZ);
                ver[12] = new Vector3(innerLowX, innerLowY, innerLowZ);
                ver[13] = new Vector3(innerHighX, innerLowY, innerLowZ);
                ver[14] = new Vector3(outerLowX, innerLowY, outerLowZ);
                ver[15] = new Vector3(outerHighX, innerLowY, outerLowZ);
                ver[16] = new Vector3(outerHighX, innerLowY, innerHighZ);
                ver[17] = new Vector3(outerHighX, innerLowY, innerLowZ);
                ver[18] = new Vector3(innerHighX, innerLowY, outerLowZ);
                ver[19] = new Vector3(innerLowX, innerLowY, outerLowZ);
                ver[20] = new Vector3(outerLowX, innerLowY, innerHighZ);
                ver[21] = new Vector3(outerLowX, innerLowY, innerLowZ);
                ver[22] = new Vector3(innerHighX, innerLowY, outerHighZ);
                ver[23] = new Vector3(innerLowX, innerLowY, outerHighZ);
                // The top layers mirror the bottom ones with the z order swapped: 24-31 match 0-7,
                // and 32-47 match 8-23.
                ver[24] = new Vector3(outerLowX, outerHighY, outerLowZ);
                ver[25] = new Vector3(outerHighX, outerHighY, outerLowZ);
                ver[26] = new Vector3(innerLowX, outerHighY, innerLowZ);
                ver[27] = new Vector3(innerHighX, outerHighY, innerLowZ);
                ver[28] = new Vector3(innerLowX, outerHighY, innerHighZ);
                ver[29] = new Vector3(innerHighX, outerHighY, innerHighZ);
                ver[30] = new Vector3(outerLowX, outerHighY, outerHighZ);
                ver[31] = new Vector3(outerHighX, outerHighY, outerHighZ);
                ver[32] = new Vector3(outerLowX, innerHighY, outerLowZ);
                ver[33] = new Vector3(outerHighX, innerHighY, outerLowZ);
                ver[34] = new Vector3(innerLowX, innerHighY, innerLowZ);
                ver[35] = new Vector3(innerHighX, innerHighY, innerLowZ);
                ver[36] = new Vector3(innerLowX, innerHighY, innerHighZ);
                ver[37] = new Vector3(innerHighX, innerHighY, innerHighZ);
                ver[38] = new Vector3(outerLowX, innerHighY, outerHighZ);
                ver[39] = new Vector3(outerHighX, innerHighY, outerHighZ);
                ver[40] = new Vector3(outerHighX, innerHighY, innerLowZ);
                ver[41] = new Vector3(outerHighX, innerHighY, innerHighZ);
                ver[42] = new Vector3(innerHighX, innerHighY, outerHighZ);
                ver[43] = new Vector3(innerLowX, innerHighY, outerHighZ);
                ver[44] = new Vector3(outerLowX, innerHighY, innerLowZ);
                ver[45] = new Vector3(outerLowX, innerHighY, innerHighZ);
                ver[46] = new Vector3(innerHighX, innerHighY, outerLowZ);
                ver[47] = new Vector3(innerLowX, innerHighY, outerLowZ);
                Mesh mesh = new Mesh
                {
                    vertices = MeshGenerator.Frame3D.ver,
                    triangles = MeshGenerator.Frame3D.triangles
                };
                mesh.RecalculateNormals();
                mesh.UploadMeshData(true);

                return mesh;
            }
        }
    }
}
