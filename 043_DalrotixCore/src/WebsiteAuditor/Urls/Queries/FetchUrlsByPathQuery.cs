/*
 * Looks up URLs matching a space-separated search and returns at most ten rows ordered by Url.
 * Each word becomes a LIKE condition on Url, and a word starting with a minus becomes a NOT LIKE
 * condition. Every pattern is bound as a numbered parameter, so the search text never enters the
 * SQL itself.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.DataTypes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

public sealed class FetchUrlsByPathQuery(
    int websiteAuditCrawlId,
    bool internalUrls,
    string path
) : IDatabaseQuery<List<UrlResource?>>
{
    private readonly int _websiteAuditCrawlId = websiteAuditCrawlId;

    private readonly bool _internalUrls = internalUrls;
    
    private readonly string _path = path;
    
    public List<UrlResource?> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // A null or empty search returns an empty list without touching the connection.
        if (string.IsNullOrEmpty(_path))
        {
            return [];
        }
        
        Dictionary<string, object?> parameters = new(StringComparer.Ordinal)
        {
            { "WebsiteAuditCrawlId", _websiteAuditCrawlId },
        };

        StringBuilder sql = new();
        sql.Append("SELECT Url, Id FROM UrlResource WHERE ");
        
        if (_internalUrls)
        {
            sql.Append("UrlType = 0 AND ");
        }

        // pi numbers the parameters p1, p2 and so on. It only grows when a condition is added, so
        // it also counts the conditions.
        int pi = 0;
        string[] strings = _path.Split(CharArrays.Space, StringSplitOptions.RemoveEmptyEntries);

        foreach (string str in strings)
        {
            if (str.AsSpan().StartsWith("-", StringComparison.OrdinalIgnoreCase))
            {
                ReadOnlySpan<char> span = str.AsSpan();
                // Drops the minus, so "-draft" gives p1 = "%draft%" with NOT URL LIKE @p1. A lone
                // "-" slices to nothing and adds no condition.
                ReadOnlySpan<char> sliced = span.Slice(1, str.Length - 1);
                if (sliced.Length > 0)
                {
                    pi++;
                    parameters.Add($"p{pi}", $"%{sliced}%");
                    sql.Append(CultureInfo.InvariantCulture, $"NOT URL LIKE @p{pi} AND ");
                }
            }
            else
            {
                pi++;
                parameters.Add($"p{pi}", $"%{str}%");
                sql.Append(CultureInfo.InvariantCulture, $"URL LIKE @p{pi} AND ");
            }
        }

        // A search made only of spaces or lone minus signs leaves no condition after WHERE.
        if (!_internalUrls && pi == 0)
        {
            return [];
        }

        // Every condition appended above ends with "AND ", and this call works on that text before
        // ORDER BY is appended.
        sql.TrimAndWithSpaces(true);
        sql.Append("ORDER BY Url LIMIT 10");

        string finalSql = sql.ToString();

        DynamicParameters parameter = new(parameters);
        return connection.Query<UrlResource?>(finalSql, parameter, transaction).AsList();
    }
}
