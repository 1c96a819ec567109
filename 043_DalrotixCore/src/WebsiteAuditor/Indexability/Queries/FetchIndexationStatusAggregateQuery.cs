/*
 * Counts UrlResource rows grouped by IndexableStatus and labels status codes 0 to 14 with display
 * names. The base filter keeps rows with the Internal URL type, HTML content and a non-null
 * status, and drops rows whose UrlSource is an AMP HTML link. Template and segment clauses are
 * appended only for non-zero values, and GROUP BY is added last. Groups whose code has no label
 * come back with an empty name and are removed before the list is returned.
 */
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Http;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchIndexationStatusAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>, ISavedSegmentDatabaseQuery<List<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public FetchIndexationStatusAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    /// <summary>
    /// With this constructor both filters stay 0, so every matching row is counted with no template
    /// or segment restriction.
    /// </summary>
    public FetchIndexationStatusAggregateQuery()
    {
    }

    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Any code outside 0 to 14 falls to ELSE and gets an empty Name. Each such code still
        // forms its own group, and the loop below discards those groups.
        var sql = @"SELECT
                                    CASE
                                    WHEN IndexableStatus = 0 THEN 'Indexable'
                                    WHEN IndexableStatus = 1 THEN 'Disallowed'
                                    WHEN IndexableStatus = 2 THEN 'Noindex'
                                    WHEN IndexableStatus = 3 THEN 'Noindex Nofollow'
                                    WHEN IndexableStatus = 4 THEN 'Nofollow'
                                    WHEN IndexableStatus = 5 THEN 'Canonicalized'
                                    WHEN IndexableStatus = 6 THEN 'Canonicalized Noindex'
                                    WHEN IndexableStatus = 7 THEN 'Canonicalized Nofollow'
                                    WHEN IndexableStatus = 8 THEN 'Canonicalized Noindex Nofollow'
                                    WHEN IndexableStatus = 9 THEN 'Redirects'
                                    WHEN IndexableStatus = 10 THEN 'External'
                                    WHEN IndexableStatus = 11 THEN 'External Hreflang'
                                    WHEN IndexableStatus = 12 THEN 'External Amp'
                                    WHEN IndexableStatus = 13 THEN 'Not Found'
                                    WHEN IndexableStatus = 14 THEN 'Error'
                                    ELSE '' END as Name,
                                    COUNT(0) as Count
                                 FROM UrlResource
                                 WHERE UrlType = @UrlType AND ContentType = @ContentType AND IndexableStatus IS NOT NULL AND UrlSource <> @UrlSource
                                 ";

        if (_templateNumber != default)
        {
            sql += $" AND TemplateNumber = @TemplateNumber ";
        }

        var segment = string.Empty;

        if (_segmentId != default)
        {
            // For segment 7 the pattern is '%,7,%'. It matches only where 7 sits between commas in
            // Segments, so ',17,' does not match.
            segment = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        sql += " GROUP BY IndexableStatus";

        // The enum values are sent as their underlying integers. TemplateNumber and SegmentId are
        // passed even when their clauses were not appended.
        var param = new
        {
            UrlType = UrlType.Internal,
            ContentType = ContentType.HTML,
            TemplateNumber = _templateNumber,
            SegmentId = segment,
            UrlSource = UriSource.AMP_HTML_Link,
        };

        // The results are enumerated once, by the filtering loop below, so there is no list
        // conversion here.
        var results = connection.Query<PropertyCountItem>(sql, param, transaction);

        var cleaned = new List<PropertyCountItem>();

        foreach (PropertyCountItem result in results)
        {
            // This keeps only groups with a label. A status code of 15 would yield an empty Name
            // and never reach the caller.
            if (!result.Name.IsNullOrEmpty())
            {
                cleaned.Add(result);
            }
        }

        return cleaned;
    }
}
