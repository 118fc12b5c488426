/*
 * Describes one light per block type, built from explicit values or from a "merged" JSON section.
 * It also holds injection points, each an integer voxel offset from the block with its own start
 * value. Spawn makes this object the only light of a combination, and GetOffset returns one fixed
 * offset for every voxel.
 */
using UnityEngine;

namespace Lighting
{
  public class BlockTypeLightSettingsMerged : IBlockTypeLightSettings
  {
    public struct InjectionPoint
    {
      public int OffsetX, OffsetY, OffsetZ;
      public float StartValue;
      public bool InjectEvenIfOpaque;
    }
 
    public InjectionPoint[] InjectionPoints;
    public float Volume { get; }
    public int Radius { get; }
    public Vector3 Offset { get; }
    public Color Color { get; }

    public BlockTypeLightSettingsMerged(Vector3 offset, Color color, float intensity, int radius, float volume, InjectionPoint[] injections)
    {

      Volume = volume;
      Radius = radius;
      // Intensity scales all four channels of the linear colour, e.g. linear white at intensity 2
      // gives (2, 2, 2, 2).
      Color = color.linear * intensity;
      Offset = offset;
      // The caller's array is kept by reference.
      this.InjectionPoints = injections;
    }

    public BlockTypeLightSettingsMerged(Welremex.JSON.JSONNode node)
    {
      Welremex.JSON.JSONNode torchSection = node["merged"];

      // Every value comes from the single "merged" section, with the same defaults as the legacy
      // reader: intensity 5, volume 0.5, range 16, white and a zero offset.
      torchSection.TryGetAsOrDefault("intensity", out float intensity, 5f);
      Volume = torchSection.GetAsOrDefault("volume", 0.5f);
      Radius = torchSection.GetAsOrDefault("range", 16);

      ColorUtility.TryParseHtmlString(torchSection.GetAsOrDefault("color", "#ffffff"), out Color color);

      Vector3 offset = new Vector3();
      torchSection.TryGetAsOrDefault("offsetx", out offset.x, 0f);
      torchSection.TryGetAsOrDefault("offsety", out offset.y, 0f);
      torchSection.TryGetAsOrDefault("offsetz", out offset.z, 0f);
      Offset = offset;
      Color = color.linear * intensity;

      // Radius has to be read before this point because it is the default start value of each
      // injection point; with range 16 and no "startValue", a point starts at 16.
      if (torchSection.TryGetChild("injectionPoints", out Welremex.JSON.JSONNode injectionPointsNode))
      {
        InjectionPoints = new InjectionPoint[injectionPointsNode.ChildCount];

        for (int i = 0; i < injectionPointsNode.ChildCount; i++)
        {
          Welremex.JSON.JSONNode injection = injectionPointsNode[i];

          InjectionPoints[i] = new InjectionPoint()
          {
            InjectEvenIfOpaque = injection.GetAsOrDefault("injectEvenIfOpaque", false),
            OffsetX = injection.GetAsOrDefault("offsetX", 0),
            OffsetY = injection.GetAsOrDefault("offsetY", 0),
            OffsetZ = injection.GetAsOrDefault("offsetZ", 0),
            StartValue = injection.GetAsOrDefault("startValue", Radius)
          };
        }
      }
      else
      {
        // Without a list, a single point at the block's own voxel starting at Radius is used, so
        // this constructor never leaves InjectionPoints null.
        InjectionPoints = new InjectionPoint[1]
        {
          new InjectionPoint()
          {
            InjectEvenIfOpaque = false,
            OffsetX = 0,
            OffsetY = 0,
            OffsetZ = 0,
            StartValue = Radius
          }
        };
      }
    }

    /// <summary>
    /// Only lightA is set; lightB keeps its default value.
    /// </summary>
    public LightInstanceCombination Spawn(Welremex.Vector3Int position)
      => new LightInstanceCombination() { lightA = new LightInstance(position, this, false) };

    public Vector3 GetOffset(Welremex.Vector3Int voxel) => Offset;
  }
}
