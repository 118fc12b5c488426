// Stand-in for the Time of Day asset's parameter classes and components list: plain settings that TOD_Sky holds.
using System;
using UnityEngine;

/// <summary>The sky's date and time; Ticks as DateTime ticks.</summary>
public class TOD_CycleParameters
{
    public DateTime DateTime;

    public long Ticks
    {
        get => DateTime.Ticks;
        set => DateTime = new DateTime(value);
    }

    public float Hour => (float)DateTime.TimeOfDay.TotalHours;
}

/// <summary>Sun or moon light settings for the day or the night.</summary>
public class TOD_LightParameters
{
    public float LightIntensity = 1f;
    public float AmbientMultiplier = 1f;
    public Color SkyColor;
}

public class TOD_ReflectionParameters
{
    public TOD_ReflectionType Mode;
}

public class TOD_Components
{
    public Light LightSource;
}
