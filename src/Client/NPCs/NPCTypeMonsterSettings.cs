namespace Client.NPCs
{
	/// <summary>
	/// A monster type, with textures of its own; its body animates as a zombie.
	/// </summary>
	public class NPCTypeMonsterSettings : INPCTypeSettings
	{
		public string LocalizedName { get; set; }

		public float movementSpeed;
		public string albedo, normal, special;
	}
}
