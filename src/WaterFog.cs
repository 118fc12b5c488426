/*
 * Each call looks up the block at the camera, converted from floating-origin to real coordinates,
 * and changes underwater rendering only on a transition. Entering water turns on the camera's
 * UnderwaterFog, sets scene fog from the water fog settings and scales day and night sun and
 * ambient values. Leaving water turns fog off and divides by the same multipliers.
 */
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using Vector3Int = Welremex.Vector3Int;

public class WaterFog
{
    /// <summary>
    /// True while underwater effects are applied, so each entry and each exit takes effect once.
    /// </summary>
    bool enabled;

    public void Check()
    {
        Vector3Int position = FloatingOrigin.FakeToReal(new Vector3Int(Camera.main.transform.position));

        // If the type can't be read, the current state is kept as is.
        if (!GameManager.WorldContext.World.TryGetTypeAt(position, out ushort type))
            return;

        var fogSettings = GameManager.Instance.ClientSettings.WaterFog;
        bool isInWater = (type == BlockTypes.BuiltinBlocks.Indices.water);

        if (enabled && !isInWater) // left water
        {
            Camera.main.GetComponent<UnderwaterFog>().enabled = false;
            RenderSettings.fog = false;
            enabled = false;

            // Dividing reverses the entry step, for example 1.0 × 0.5 = 0.5 and back to 1.0, so
            // the old value returns only if the multipliers are unchanged since entering.
            TOD_Sky.Instance.Day.LightIntensity /= fogSettings.UnderwaterSunMultiplier;
            TOD_Sky.Instance.Day.AmbientMultiplier /= fogSettings.UnderwaterAmbientMultiplier;
            TOD_Sky.Instance.Night.LightIntensity /= fogSettings.UnderwaterSunMultiplier;
            TOD_Sky.Instance.Night.AmbientMultiplier /= fogSettings.UnderwaterAmbientMultiplier;

        }
        if (!enabled && isInWater) // entered water
        {
            UnderwaterFog fog = Camera.main.GetComponent<UnderwaterFog>();
            fog.enabled = true;
            fog.startDistance = fogSettings.StartDistance;

            RenderSettings.fog = true;
            RenderSettings.fogColor = new Color(fogSettings.ColorR, fogSettings.ColorG, fogSettings.ColorB, fogSettings.ColorA);
            RenderSettings.fogDensity = fogSettings.Density;
            RenderSettings.fogStartDistance = fogSettings.Start;
            RenderSettings.fogEndDistance = fogSettings.End;
            RenderSettings.fogMode = fogSettings.Mode;

            TOD_Sky.Instance.Day.LightIntensity *= fogSettings.UnderwaterSunMultiplier;
            TOD_Sky.Instance.Day.AmbientMultiplier *= fogSettings.UnderwaterAmbientMultiplier;
            TOD_Sky.Instance.Night.LightIntensity *= fogSettings.UnderwaterSunMultiplier;
            TOD_Sky.Instance.Night.AmbientMultiplier *= fogSettings.UnderwaterAmbientMultiplier;

            enabled = true;
        }
    }
}
