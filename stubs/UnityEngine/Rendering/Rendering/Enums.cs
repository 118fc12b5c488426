// Stand-in for Unity's UnityEngine.Rendering enums used by the client.
namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        AfterLighting = 7
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided
    }

    public enum LightProbeUsage
    {
        Off
    }

    public enum GraphicsDeviceType
    {
        Null = 4
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbesAndSkybox = 2
    }
}
