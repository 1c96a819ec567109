/// <summary>
/// Holds one static flag, shared by all callers, that starts false until something sets it.
/// </summary>
internal class ProbeForSufficientStackOptions
{
    internal static bool Enabled;
}
