/*
 * Counts UrlResource rows with UrlType 0 in two groups, 'Indexable' and 'Not Indexable'. It can be
 * narrowed to one template number and one segment. Each filter clause is appended only when its
 * value is non-zero, and GROUP BY is added last so it follows every WHERE condition.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchIndexableAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public FetchIndexableAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    /// <summary>
    /// With this constructor both fields stay 0, so neither the template filter nor the segment
    /// filter is added.
    /// </summary>
    public FetchIndexableAggregateQuery()
    {
    }

    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = @"SELECT CASE WHEN Indexable = 1 THEN 'Indexable' ELSE 'Not Indexable' END as Name, COUNT(0) as Count
                                 FROM UrlResource
                                 WHERE UrlType = 0 AND Indexable IS NOT NULL AND (ContentType = 1 OR IndexableStatus = 1)
                                 ";

        if (_templateNumber != default)
        {
            sql += $" AND TemplateNumber = @TemplateNumber ";
        }

        string segment = string.Empty;

        if (_segmentId != default)
        {
            // The pattern matches a segment id wrapped in commas inside the Segments text. For id
            // 5 the pattern is '%,5,%', which matches ',3,5,8,' but not ',15,'.
            segment = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        sql += " GROUP BY Indexable";

        sql = sql ?? "";

        var param = new { TemplateNumber = _templateNumber, SegmentId = segment };

        return connection.Query<PropertyCountItem>(sql, param, transaction).AsList();
    }
}
