namespace Meshing
{
    /// <summary>
    /// Imported statically by the meshing buffers; it holds no members they use.
    /// </summary>
    public static class SimpleChunkMeshManager
    {
    }
}
