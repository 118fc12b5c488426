using UnityEngine;

namespace Client.NPCs
{
	/// <summary>
	/// A colonist type: all share one set of textures and differ in their mask (colony) colours.
	/// </summary>
	public class NPCTypeNormalSettings : INPCTypeSettings
	{
		public static string AlbedoTexture, NormalTexture, SpecialTexture1;

		public string LocalizedName { get; set; }

		public float movementSpeed;
		public Color32 maskColor0, maskColor1;
	}
}
