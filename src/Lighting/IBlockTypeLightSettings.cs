/*
 * Per-block-type light settings give a radius, volume and colour, spawn a pair of light instances
 * at a voxel position, and give a per-voxel offset.
 */
using Welremex;
using UnityEngine;

namespace Lighting
{
    public interface IBlockTypeLightSettings
    {
        int Radius { get; }

        float Volume { get; }

        Color Color { get; }

        LightInstanceCombination Spawn(Welremex.Vector3Int position);

        Vector3 GetOffset(Welremex.Vector3Int voxel);
    }
}
