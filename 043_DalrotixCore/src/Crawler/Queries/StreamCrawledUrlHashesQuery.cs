/*
 * Reads each UrlHash from UrlResource through a forward-only data reader and passes it to the
 * visitor one at a time, so the hashes are never collected into a list. It returns the number of
 * rows read.
 */
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Crawler.Queries;

/// <summary>
/// Streams every UrlResource.UrlHash to a caller-supplied consumer.
/// </summary>
public sealed class StreamCrawledUrlHashesQuery : IDatabaseQuery<int>
{
    /// <summary>
    /// For example, 2,500,000 rows report progress at 1,000,000 and 2,000,000, then once more at
    /// 2,500,000.
    /// </summary>
    private const int ProgressInterval = 1_000_000;

    private readonly Action<long> _visitor;
    private readonly Action<int>? _progress;

    public StreamCrawledUrlHashesQuery(Action<long> visitor, Action<int>? progress = null)
    {
        _visitor = visitor;
        _progress = progress;
    }

    public int Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        using IDbCommand cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT UrlHash FROM UrlResource";

        int processed = 0;

        using IDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            _visitor.Invoke(reader.GetInt64(0));

            if (++processed % ProgressInterval == 0)
                _progress?.Invoke(processed);
        }

        // Always called once at the end with the total, so an exact multiple of the interval is
        // reported twice and an empty table reports 0.
        _progress?.Invoke(processed);

        return processed;
    }
}
