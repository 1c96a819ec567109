/*
 * Counts crawled HTML URLs by canonical status and returns one entry per status found, with its
 * enum name split into words. Template and segment conditions are added only when their fields are
 * non-zero. Unlike the render-status aggregate, nothing is pre-seeded, so statuses with no URLs
 * are absent. The output order follows the SQL, with the largest count first.
 */
using Dalrotix.Core.Reports.Display;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchCanonicalStatusAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>, ISavedSegmentDatabaseQuery<List<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public FetchCanonicalStatusAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public FetchCanonicalStatusAggregateQuery() {}

    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var query = @"SELECT CanonicalStatus as Name, COUNT(0) as Value 
                        FROM UrlResource 
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND CanonicalStatus IS NOT NULL ";

        if (_templateNumber != 0)
        {
            query += " AND TemplateNumber = @TemplateNumber ";
        }

        var segment = string.Empty;
        if (_segmentId != 0)
        {
            // Surrounding the id with commas matches it only as a whole item: for id 5, ",2,5,"
            // matches but ",15," does not.
            segment = $"%,{_segmentId},%";
            query += " AND Segments LIKE @SegmentId ";
        }

        // GROUP BY must come after the optional conditions, since they extend the WHERE clause.
        query += " GROUP BY CanonicalStatus ORDER BY COUNT(0) DESC";

        var results = connection.Query<NameIntValueIntItem>(query, 
            new
            {
                TemplateNumber = _templateNumber,
                SegmentId = segment,
            }, 
            transaction: transaction);

        var response = new List<PropertyCountItem>();

        foreach (var result in results)
        {
            // A value not defined in CanonicalStatus prints as its number, so it would appear as
            // digits rather than a name.
            response.Add(new PropertyCountItem { Name = $"{(CanonicalStatus)result.Name}".SplitCamelCase(), Count = result.Value });
        }

        return response;
    }
}
