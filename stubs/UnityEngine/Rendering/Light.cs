// Stand-in for Unity's UnityEngine.Light: keeps its settings, lights nothing.
namespace UnityEngine
{
    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public enum LightShadowResolution
    {
        FromQualitySettings = -1,
        Low,
        Medium,
        High,
        VeryHigh
    }

    public sealed class Light : Behaviour
    {
        public LightShadows shadows { get; set; }
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public float shadowBias { get; set; } = 0.05f;
    }
}
