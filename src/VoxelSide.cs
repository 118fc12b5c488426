/*
 * Six face flags for a voxel, one bit for each axis direction.
 */
using System;

[Flags]
public enum VoxelSide : byte
{
    None = 0,
    xPlus = 1,
    xMin = 2,
    yPlus = 4,
    yMin = 8,
    zPlus = 16,
    zMin = 32,
    All = 63,
    /// <summary>
    /// All is 63, every face bit set. Horizontal is 51 (1+2+16+32), the x and z faces without yPlus
    /// and yMin.
    /// </summary>
    Horizontal = 51
}
