using Welremex.UI;

/// <summary>
/// Hover detection of the in-game interface, run each frame while playing.
/// </summary>
public static class Hovering
{
	private static readonly HoverScanner scanner = new HoverScanner();

	public static void Update()
	{
		scanner.Scan();
	}
}
