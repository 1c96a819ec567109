using Serilog;

namespace Dalrotix.WebsiteAuditor.Auditing;

/// <summary>
/// Counts consecutive failures of one operation so only the first is logged and recovery is
/// reported once.
/// </summary>
internal sealed class RepeatedFailure
{
    private readonly string _operation;
    private int _failureCount;

    public RepeatedFailure(string operation)
    {
        _operation = operation;
    }

    // Returns true for the first failure in a streak so the caller can log it once.
    public bool IsFirst() => _failureCount++ == 0;

    public void Completed(bool failed, ILogger logger)
    {
        if (!failed)
        {
            Succeeded(logger);
        }
    }

    // Resets the streak, logging a recovery notice if it followed earlier failures.
    public void Succeeded(ILogger logger)
    {
        // A count of one or less means a single failure or none, so no recovery notice is logged.
        if (_failureCount > 1)
        {
            logger.Information("{Operation} succeeded after {FailureCount} failed scheduler ticks", _operation, _failureCount);
        }

        _failureCount = 0;
    }
}
