/*
 * Contract for keeping meshes keyed by integer position: write terrain and water buffers or remove
 * them per position, react to a new origin, and dispose.
 */
using Welremex;

namespace Meshing
{
    public interface IMeshTracker
    {
        void RemoveMesh(Vector3Int position);

        void OnNewOrigin();

        void WriteMesh(Vector3Int position, MeshBuffersNative meshesTerrain, MeshBuffersNative meshesWater, bool hasMesh);

        void Dispose();
    }

    /// <summary>
    /// Five ushort fields: a type followed by four corner values, A to D.
    /// </summary>
    public struct Quad
    {
        public ushort Type;

        public ushort CornerA;

        public ushort CornerB;

        public ushort CornerC;

        public ushort CornerD;
    }
}
