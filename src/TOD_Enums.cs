/*
 * Settings enums for ambient light, clouds, colour output, fog, meshes, moon, reflections, sky and
 * stars, each numbered explicitly from 0.
 */
using UnityEngine;

/// <summary>
/// None is 0, so an unset field of this type reads as None.
/// </summary>
public enum TOD_AmbientType
{
    None = 0,
    Color = 1,
    Gradient = 2,
    Spherical = 3
}

public enum TOD_CloudQualityType
{
    Low = 0,
    Medium = 1,
    High = 2
}

public enum TOD_ColorOutputType
{
    Raw = 0,
    Dithered = 1
}

/// <summary>
/// Auto is 0 here and in TOD_ColorSpaceType, so an unset field of either type reads as Auto.
/// </summary>
public enum TOD_ColorRangeType
{
    Auto = 0,
    HDR = 1,
    LDR = 2
}

public enum TOD_ColorSpaceType
{
    Auto = 0,
    Linear = 1,
    Gamma = 2
}

public enum TOD_FogType
{
    None = 0,
    Atmosphere = 1,
    Directional = 2,
    Gradient = 3
}

public enum TOD_MeshQualityType
{
    Low = 0,
    Medium = 1,
    High = 2
}

public enum TOD_MoonPositionType
{
    OppositeToSun = 0,
    Realistic = 1
}

public enum TOD_ReflectionType
{
    None = 0,
    Cubemap = 1
}

public enum TOD_SkyQualityType
{
    PerVertex = 0,
    PerPixel = 1
}

public enum TOD_StarQualityType
{
    Low = 0,
    Medium = 1,
    High = 2
}

public enum TOD_StarsPositionType
{
    Static = 0,
    Rotating = 1
}
