namespace Client.Happiness
{
	/// <summary>
	/// A happiness effect that comes from neither rations nor luxuries, already translated.
	/// </summary>
	public struct MiscHappinessCause
	{
		public float Effect;
		public string Description;
	}
}
