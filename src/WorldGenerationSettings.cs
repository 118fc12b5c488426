/*
 * Holds a world's name and difficulties, and draws a random seed.
 */
using Welremex;

public class WorldGenerationSettings
{
	public string Name;
	public byte DayDifficulty;
	public byte NightDifficulty = 2;

	public static int GetSeed()
	{
		return Random.Next(0, int.MaxValue);
	}
}
