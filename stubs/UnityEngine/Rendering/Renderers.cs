// Stand-in for Unity's renderer components: they keep their settings and draw nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode
    {
        Camera,
        Object
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];

        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }

        /// <summary>
        /// The block is dropped; Unity keeps it for this renderer's draws.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed class LineRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public void SetPositions(Vector3[] positions)
        {
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Gives the shared mesh, so edits reach every user; Unity's getter first clones it for
        /// this filter.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
}
