/*
 * Lighting contract driven by block additions and removals and a late-update tick, with a sphere
 * query for nearby light sources and a full recalculation; implementations must be disposed.
 */
using Welremex;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lighting
{
    public interface ILightingManager : IDisposable
    {
        int GetSourcesInSphereRange(Vector3 position, float range, List<LightInstance> instancesFound);

        void RecalculateAll();

#pragma warning disable CA1716 // Identifiers should not match keywords
        void OnAddedBlock(Welremex.Vector3Int position, ushort type);

        void OnRemovedBlock(Welremex.Vector3Int position, ushort type);
#pragma warning restore CA1716 // Identifiers should not match keywords

        void OnLateUpdate();
    }

    /// <summary>
    /// Pair of light instances, the shape that Spawn in IBlockTypeLightSettings returns.
    /// </summary>
    public struct LightInstanceCombination
    {
        public LightInstance lightA;
        public LightInstance lightB;
    }
}
