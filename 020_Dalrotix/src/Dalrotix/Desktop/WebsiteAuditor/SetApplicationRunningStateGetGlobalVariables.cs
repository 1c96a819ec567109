/*
 * Holds one static flag shared across the whole assembly.
 */
namespace Dalrotix.Desktop.WebsiteAuditor;

internal class SetApplicationRunningStateGetGlobalVariables
{
    /// <summary>
    /// Starts false until some code sets it.
    /// </summary>
    internal static bool IsApplicationRunning;
}
