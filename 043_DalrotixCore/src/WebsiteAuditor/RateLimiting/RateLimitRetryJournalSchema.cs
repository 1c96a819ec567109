/*
 * Holds the retry journal's table names, its index statements and a probe query. ProbeSql counts
 * how many of the two tables exist in sqlite_master, and callers compare that count with
 * ExpectedTableCount.
 */
namespace Dalrotix.Core.WebsiteAuditor.RateLimiting;

/// <summary>
/// SQL text constants for the rate-limit retry journal schema.
/// </summary>
public static class RateLimitRetryJournalSchema
{
    public const string RetryTable = "RateLimitRetry";
    public const string CheckpointTable = "RateLimitRecoveryCheckpoint";

    /// <summary>
    /// IF NOT EXISTS lets these statements run again without failing.
    /// </summary>
    public static readonly IReadOnlyList<string> IndexStatements =
    [
        "CREATE UNIQUE INDEX IF NOT EXISTS index_RateLimitRetry_UrlHash_Stage ON RateLimitRetry (UrlHash, Stage)",
        "CREATE INDEX IF NOT EXISTS index_RateLimitRetry_State_NotBeforeUtc ON RateLimitRetry (State, NotBeforeUtc)"
    ];

    public const string ProbeSql = @"SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('" + RetryTable + @"', '" + CheckpointTable + @"')";
    public const int ExpectedTableCount = 2;
}
