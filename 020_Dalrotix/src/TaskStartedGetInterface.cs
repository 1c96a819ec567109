/*
 * Holds one process-wide on/off flag that other code reads or sets.
 */
#nullable enable

internal class TaskStartedGetInterface
{
    /// <summary>
    /// Starts false until some code sets it; every caller shares it.
    /// </summary>
    internal static bool Enabled;
}
