using UnityEngine;

/// <summary>
/// An axis-aligned box kept as its corners.
/// </summary>
public struct BoundsPip
{
    public Vector3 Min;
    public Vector3 Max;

    public BoundsPip(Vector3 min, Vector3 max)
    {
        Min = min;
        Max = max;
    }

    public Bounds UnityBounds
    {
        get
        {
            Bounds bounds = new Bounds();
            bounds.SetMinMax(Min, Max);
            return bounds;
        }
    }

    /// <summary>
    /// Moves this box itself.
    /// </summary>
    public void Shift(Vector3 offset)
    {
        Min += offset;
        Max += offset;
    }
}
