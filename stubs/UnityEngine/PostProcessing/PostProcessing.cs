// Stand-in for Unity's Post Processing Stack v1 (UnityEngine.PostProcessing): the profile keeps its effect models and their settings; no effect is rendered.
namespace UnityEngine.PostProcessing
{
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }

    public class PostProcessingProfile : Object
    {
        public AmbientOcclusionModel ambientOcclusion = new AmbientOcclusionModel();
        public EyeAdaptationModel eyeAdaptation = new EyeAdaptationModel();
        public BloomModel bloom = new BloomModel();
        public DepthOfFieldModel depthOfField = new DepthOfFieldModel();
        public AntialiasingModel antialiasing = new AntialiasingModel();
    }

    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
    }

    public class AmbientOcclusionModel : PostProcessingModel
    {
        public struct Settings
        {
            public float intensity;
        }

        public Settings settings { get; set; }
    }

    public class EyeAdaptationModel : PostProcessingModel
    {
    }

    public class BloomModel : PostProcessingModel
    {
        public struct BloomSettings
        {
            public float intensity;
        }

        public struct Settings
        {
            public BloomSettings bloom;
        }

        public Settings settings { get; set; }
    }

    public class DepthOfFieldModel : PostProcessingModel
    {
    }

    public class AntialiasingModel : PostProcessingModel
    {
        public enum Method
        {
            Fxaa,
            Taa
        }

        public enum FxaaPreset
        {
            ExtremePerformance,
            Default,
            ExtremeQuality
        }

        public struct FxaaSettings
        {
            public FxaaPreset preset;
        }

        public struct Settings
        {
            public Method method;
            public FxaaSettings fxaaSettings;
        }

        public Settings settings { get; set; }
    }
}
