/*
 * Counts the crawl's inspected internal HTML URLs by canonical state, which UrlInspector sets by
 * comparing the user-declared and Google-selected canonicals. The count can be narrowed to one
 * template and one segment. Execute builds the SQL in order (label mapping, optional filters, then
 * grouping), binds the parameters through Dapper, and keeps only rows with a label.
 */
using Dapper;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.Google.UrlInspect.Queries;

public class UrlInspectCanonicalAggeratedQuery : ISavedDatabaseQuery<IEnumerable<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    /// <summary>
    /// With no arguments neither filter is applied.
    /// </summary>
    public UrlInspectCanonicalAggeratedQuery()
    {

    }

    /// <summary>
    /// Passing 0 for templateNumber or segmentId turns that filter off.
    /// </summary>
    public UrlInspectCanonicalAggeratedQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public IEnumerable<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Codes 1–5 line up with the None, GoogleSelected, UserSelected, Match and Mismatch
        // outcomes assigned in UrlInspector. Any other code gets an empty Name.
        var sql = @"SELECT  CASE  
                                    WHEN UrlInspectCanonicalState = 1 THEN 'None' 
                                    WHEN UrlInspectCanonicalState = 2 THEN 'Google Selected' 
                                    WHEN UrlInspectCanonicalState = 3 THEN 'User Selected' 
                                    WHEN UrlInspectCanonicalState = 4 THEN 'Match' 
                                    WHEN UrlInspectCanonicalState = 5 THEN 'Mismatch' 
                                    ELSE '' END as Name, 
                                    COUNT(0) as Count 
                                 FROM UrlResource 
                                 WHERE UrlType = @UrlType AND ContentType = @ContentType AND UrlInspectCanonicalState IS NOT NULL 
                                 ";

        if (_templateNumber != default)
        {
            sql += " AND TemplateNumber = @TemplateNumber ";
        }

        var segmentValue = string.Empty;
        if (_segmentId != default)
        {
            // Segment id 12 becomes "%,12,%". The commas keep it from matching ids such as 112 or
            // 120, but only if Segments stores each id between commas.
            segmentValue = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        // Appended after the optional filters so the SQL stays valid.
        sql += " GROUP BY UrlInspectCanonicalState";

        var query = connection.Query<PropertyCountItem>(sql, new
        {
            UrlType = UrlType.Internal,
            ContentType = ContentType.HTML,
            TemplateNumber = _templateNumber,
            SegmentId = segmentValue
        }, transaction);

        // Removes groups whose state had no label in the CASE mapping.
        var results = new List<PropertyCountItem>();
        foreach (var item in query)
        {
            if (!string.IsNullOrEmpty(item.Name))
            {
                results.Add(item);
            }
        }

        return results;
    }
}
