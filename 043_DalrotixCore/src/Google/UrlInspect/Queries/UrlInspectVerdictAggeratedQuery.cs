/*
 * Counts internal HTML URLs by their URL inspection verdict code, using the same optional template
 * and segment filters, and returns a labelled count for each of the codes 1 to 4. Rows with a null
 * verdict are left out in SQL. Code 0 or any other unmapped code is given an empty name and
 * removed after the query.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Google.UrlInspect.Queries;

public class UrlInspectVerdictAggeratedQuery :
    ISavedDatabaseQuery<IEnumerable<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    /// <summary>
    /// Both filters stay 0, so the counts cover every internal HTML URL that has a verdict.
    /// </summary>
    public UrlInspectVerdictAggeratedQuery()
    {
    }

    public UrlInspectVerdictAggeratedQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }


    public IEnumerable<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = @"SELECT 
                                    CASE 
                                    WHEN UrlInspectVerdict = 1 THEN 'Valid' 
                                    WHEN UrlInspectVerdict = 2 THEN 'Warnings' 
                                    WHEN UrlInspectVerdict = 3 THEN 'Error' 
                                    WHEN UrlInspectVerdict = 4 THEN 'Excluded' 
                                    ELSE '' END as Name, 
                                    COUNT(0) as Count 
                                 FROM UrlResource 
                                 WHERE UrlType = @UrlType AND ContentType = @ContentType AND UrlInspectVerdict IS NOT NULL 
                                 ";

        if (_templateNumber != 0)
            sql += " AND TemplateNumber = @TemplateNumber ";

        var segmentId = string.Empty;
        if (_segmentId != 0)
        {
            // A segment of 12 gives %,12,%, so only a Segments value with ,12, between commas
            // matches.
            segmentId = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        // Grouping by the code means each unmapped code yields its own empty-name group.
        sql += " GROUP BY UrlInspectVerdict";

        var results = connection.Query<PropertyCountItem>(sql, new
        {
            UrlType = UrlType.Internal,
            ContentType = ContentType.HTML,
            TemplateNumber = _templateNumber,
            SegmentId = segmentId
        }, transaction);

        var response = new List<PropertyCountItem>();

        foreach (var item in results)
        {
            // Keeps only the groups for verdicts 1 to 4, so a code 0 group is discarded here.
            if (!item.Name.IsNullOrEmpty())
                response.Add(item);
        }

        return response;
    }
}
