/// <summary>
/// Facts about the input event being handled.
/// </summary>
public static class InputProcessor
{
	/// <summary>
	/// True while a close is handled as if F1 (the quick start key) caused it.
	/// </summary>
	public static bool CurrentEventIsF1;
}
