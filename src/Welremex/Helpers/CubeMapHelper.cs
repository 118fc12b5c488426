using System;
using UnityEngine;

namespace Welremex.Helpers
{
    /// <summary>
    /// Provides functionality for quickly checking cubemap visibility
    /// </summary>
    public static class CubeMapHelper
    {
        /// <summary>
        /// Combination of Flags for cube faces
        /// </summary>
        [Flags]
        public enum FaceMask
        {
            None = 0,
            PositiveX = 1,
            NegativeX = 2,
            PositiveY = 4,
            NegativeY = 8,
            PositiveZ = 16,
            NegativeZ = 32,
            All = (PositiveX | NegativeX | PositiveY | NegativeY | PositiveZ | NegativeZ),
        }

        /// <summary>
        /// When generating a bounding sphere based on a camera frustum, the selection will imperfectly cover the camera frustum in the corners of the faces. Account for that.
        /// </summary>
        public static FaceMask CoveredByBoundingSphere(BoundingSphere sphere)
        {
            return
                  FaceMask.None // Easy to read alignment
                | (CoveredByBoundingSphereDirection(sphere, FaceMask.PositiveX, Vector3.right))
                | (CoveredByBoundingSphereDirection(sphere, FaceMask.NegativeX, Vector3.left))
                | (CoveredByBoundingSphereDirection(sphere, FaceMask.PositiveY, Vector3.up))
                | (CoveredByBoundingSphereDirection(sphere, FaceMask.NegativeY, Vector3.down))
                | (CoveredByBoundingSphereDirection(sphere, FaceMask.PositiveZ, Vector3.forward))
                | (CoveredByBoundingSphereDirection(sphere, FaceMask.NegativeZ, Vector3.back))
                ;
        }

        private static FaceMask CoveredByBoundingSphereDirection(BoundingSphere sphere, FaceMask mask, Vector3 direction)
        {
            // Signed distance of the sphere centre along the face normal; e.g. centre (3,0,0) with
            // direction right gives 3.
            float coordinate = Vector3.Dot(sphere.position, direction);
            Vector3 pointOnPlane = direction * coordinate;

            // The sphere lies wholly behind this face's plane through the origin, so the face
            // cannot be seen.
            if (coordinate < -sphere.radius)
            {
                return FaceMask.None;
            }

            float factor = 0.71f; // diagonal 'radius' of edge. This is the amount that the frustum may exceed a radius-size sphere's radius.
            // Pushes the test outward by 71% of the radius; with radius 10 the coordinate grows by
            // 7.1.
            coordinate += factor * sphere.radius;
            pointOnPlane += factor * sphere.radius * direction;

            Vector3 closestPoint = sphere.position + factor * sphere.radius * direction;
            // finally, the corners of the square visible are not actively the one which gets covered by the sphere
            // we generate an imperfect approximation here, expanding the original sphere's radius by 30% in the direction of the point
            closestPoint = closestPoint + 0.3f * sphere.radius * (closestPoint - pointOnPlane).normalized;

            // in the plane, check if the point would fall outside of our sphere
            // use the magnitude abs so that we also fit the sphere against the outer side of the planes, not just the top
            if (MathHelper.MaxMagnitudeAbs(closestPoint - pointOnPlane) - sphere.radius > coordinate)
            {
                return FaceMask.None;
            }

            return mask;
        }

        private static float CubeCompensation(Vector3 vector, float length)
        {
            return length * 1.0f / vector.magnitude;
        }
    }
}
