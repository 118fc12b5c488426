using UnityEngine;

/// <summary>
/// A box turned about its own center.
/// </summary>
public struct RotatedBounds
{
    public Bounds Bounds;
    public Quaternion Rotation;

    public RotatedBounds(Bounds bounds, Quaternion rotation)
    {
        Bounds = bounds;
        Rotation = rotation;
    }

    /// <summary>
    /// The axis-aligned box around the turned corners.
    /// </summary>
    public BoundsPip CalculateAABB()
    {
        Vector3 center = Bounds.center, extents = Bounds.extents;
        Vector3 min = center, max = center;
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = new Vector3((i & 4) == 0 ? -extents.x : extents.x, (i & 2) == 0 ? -extents.y : extents.y, (i & 1) == 0 ? -extents.z : extents.z);
            Vector3 turned = center + Rotation * corner;
            min = Vector3.Min(min, turned);
            max = Vector3.Max(max, turned);
        }
        return new BoundsPip(min, max);
    }
}
