/// <summary>
/// Holds a single static boolean flag shared across the whole program.
/// </summary>
internal class COMServerEntryFieldIdmtime
{
	/// <summary>
	/// As a static bool, it starts false until some code assigns it.
	/// </summary>
	internal static bool isEnabled;
}
