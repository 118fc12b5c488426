/*
 * Flags that filter which items an area selection may use; ComboBuildable and ComboDiggable are
 * preset unions of them.
 */
using System;

namespace Shared
{
    [Flags]
    public enum EAreaItemSelectionFilter
    {
        None = 0,
        IsPlaceable = 1 << 0,
        IsSolid = 1 << 1,
        IsDecorative = 1 << 2,
        IsDestructible = 1 << 3,
        IsStockpileKnown = 1 << 4,
        /// <summary>
        /// Sets bits 0, 1, 2 and 4 for a value of 23; IsDestructible is left out.
        /// </summary>
        ComboBuildable = IsPlaceable | IsSolid | IsDecorative | IsStockpileKnown,
        /// <summary>
        /// Sets bits 0, 3 and 4 for a value of 25.
        /// </summary>
        ComboDiggable = IsPlaceable | IsDestructible | IsStockpileKnown
    }
}
