/// <summary>
/// Holds one process-wide on/off flag as static state.
/// </summary>
internal class RuntimeFlags
{
    /// <summary>
    /// Starts false until assigned.
    /// </summary>
    internal static bool IsEnabled;
}
