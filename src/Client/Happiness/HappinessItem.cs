namespace Client.Happiness
{
	/// <summary>
	/// One ration or luxury item of a colony: the share the player set (Weight) and the share the
	/// colony reached.
	/// </summary>
	public struct HappinessItem
	{
		public ItemTypes.ItemType ItemType;
		public float Weight;
		public float Reached;

		public HappinessItem(ushort type)
		{
			ItemType = ItemTypes.GetType(type);
			Weight = 0f;
			Reached = 0f;
		}
	}
}
