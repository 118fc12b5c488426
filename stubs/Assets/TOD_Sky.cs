// Stand-in for the Time of Day asset's TOD_Sky: the clock, the sun's height and the light settings; no sky is drawn.
using UnityEngine;

public class TOD_Sky : MonoBehaviour
{
    public static TOD_Sky Instance { get; private set; }

    public TOD_CycleParameters Cycle = new TOD_CycleParameters();
    public TOD_LightParameters Day = new TOD_LightParameters { SkyColor = new Color(0.5f, 0.7f, 1f) };
    public TOD_LightParameters Night = new TOD_LightParameters { SkyColor = new Color(0.02f, 0.03f, 0.08f), LightIntensity = 0.1f };
    public TOD_ReflectionParameters Reflection = new TOD_ReflectionParameters();
    public TOD_Components Components;

    /// <summary>Degrees above the horizon, the sun standing at 90 at noon and -90 at midnight.</summary>
    public float SunAltitude => 90f - Mathf.Abs(Cycle.Hour - 12f) * 15f;

    public bool IsDay => SunAltitude > 0f;

    /// <summary>0 by night, 1 by day, blending while the sun is within 5 degrees of the horizon.</summary>
    public float LerpValue => Mathf.Clamp01(SunAltitude / 10f + 0.5f);

    public Color SampleSkyColor() => Color.Lerp(Night.SkyColor, Day.SkyColor, LerpValue);

    private void Awake()
    {
        Components = new TOD_Components { LightSource = GetComponentInChildren<Light>() };
        if (Components.LightSource == null)
            Components.LightSource = gameObject.AddComponent<Light>();
    }

    private void OnEnable()
    {
        Instance = this;
    }

    private void OnDisable()
    {
        if (Instance == this)
            Instance = null;
    }
}
