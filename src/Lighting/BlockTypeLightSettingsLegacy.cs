/*
 * Reads legacy light settings for a block type that hold up to two sub-lights, each parsed from
 * its own JSON child, and spawns them together as a pair of light instances. The outer object
 * supports only Spawn and throws from its per-light members; each sub-settings object supports the
 * per-light members and throws from Spawn.
 */
using UnityEngine;

namespace Lighting
{
  public class BlockTypeLightSettingsLegacy : IBlockTypeLightSettings
  {
    public readonly SubSettingsLegacy settingsA;
    public readonly SubSettingsLegacy settingsB;

    public BlockTypeLightSettingsLegacy(Welremex.JSON.JSONNode node)
    {
      // Both children are optional, and a missing one leaves its field null.
      if (node.TryGetChild("a", out Welremex.JSON.JSONNode torchSection))
        settingsA = new SubSettingsLegacy(torchSection);
      if (node.TryGetChild("b", out Welremex.JSON.JSONNode torchLegacySection))
        settingsB = new SubSettingsLegacy(torchLegacySection);
    }

    public int Radius => throw new System.NotSupportedException();
    public float Volume => throw new System.NotSupportedException();
    public Color Color => throw new System.NotSupportedException();
    public Vector3 GetOffset(Welremex.Vector3Int voxel) => throw new System.NotSupportedException();

    /// <summary>
    /// lightB is created only when "b" was present and its range is above zero; otherwise it is
    /// null.
    /// </summary>
    public LightInstanceCombination Spawn(Welremex.Vector3Int position)
      => new LightInstanceCombination(){lightA = new LightInstance(position, settingsA, false),
        lightB = (settingsB!=null && settingsB.Radius>0)? new LightInstance(position, settingsB, false) : null };

    public class SubSettingsLegacy : IBlockTypeLightSettings
    {
      public int Radius { get; }
      public float Volume { get; }
      public Color Color { get; }
      public Vector3 Offset { get; }

      public SubSettingsLegacy(Welremex.JSON.JSONNode torch)
      {
        // Missing keys fall back to intensity 5, volume 0.5, range 16, white and a zero offset.
        torch.TryGetAsOrDefault("intensity", out float intensity, 5f);
        Volume = torch.GetAsOrDefault("volume", 0.5f);
        Radius = torch.GetAsOrDefault("range", 16);

        ColorUtility.TryParseHtmlString(torch.GetAsOrDefault("color", "#ffffff"), out Color color);

        Vector3 offset = new Vector3();
        torch.TryGetAsOrDefault("offsetx", out offset.x, 0f);
        torch.TryGetAsOrDefault("offsety", out offset.y, 0f);
        torch.TryGetAsOrDefault("offsetz", out offset.z, 0f);
        Offset = offset;
        // The parsed colour is converted to linear space and every channel, alpha included, is
        // scaled by intensity, so default white at intensity 5 becomes (5, 5, 5, 5).
        Color = color.linear * intensity;
      }
      public LightInstanceCombination Spawn(Welremex.Vector3Int position)
        => throw new System.NotSupportedException();
      /// <summary>
      /// The offset is the same for every voxel; the argument is ignored.
      /// </summary>
      public Vector3 GetOffset(Welremex.Vector3Int voxel) => Offset;
    }
  }
}
