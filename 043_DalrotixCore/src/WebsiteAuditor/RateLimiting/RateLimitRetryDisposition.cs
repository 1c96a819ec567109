/*
 * Outcomes for a rate-limit retry; None is the zero default.
 */
namespace Dalrotix.Core.WebsiteAuditor.RateLimiting;

    public enum RateLimitRetryDisposition
    {
        None,
        Committed,
        UriTerminal429,
        NotRetriedAuditFinished,
        AnalyzerDropped,
    }
