namespace Dalrotix.Monitoring.Logging.Masking;

internal sealed partial class MaskedException
{
    /// <summary>
    /// Masks the rendered exception (message and call stack) with the same free-text scrub as log
    /// messages.
    /// </summary>
    private static string MaskRenderedException(string rendered) => SensitiveTextMasker.MaskForLogs(rendered);
}
