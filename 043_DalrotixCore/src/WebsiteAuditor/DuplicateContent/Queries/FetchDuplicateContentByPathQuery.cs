/*
 * Lists duplicate statistics grouped by the first folder of each page's URL path, for pages that
 * have at least one kind of duplicate, optionally narrowed by template and segment. The SQL
 * reduces UrlPath to that first folder and counts pages per duplicate kind. The C# side then puts
 * the leading slash back on each group's Path.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public class FetchDuplicateContentByPathQuery(int templateNumber, int segmentId)
    : ISavedDatabaseQuery<IEnumerable<DuplicateStatistics>>
{
    private readonly int _templateNumber = templateNumber;
    private readonly int _segmentId = segmentId;

    public FetchDuplicateContentByPathQuery() 
        : this(0, 0)
    {
    }

    public IEnumerable<DuplicateStatistics> Execute(IDbConnection connection, IDbTransaction transaction)
    {
	    // The Path expression strips leading slashes, turns each inner slash into a long run of
	    // dashes, keeps 80 characters and trims trailing dashes, which leaves the first segment.
	    // Example: '/blog/post-1' becomes 'blog', dashes, then 'post-1', is cut inside the dashes
	    // and trims to 'blog'. A segment longer than 80 characters is cut at 80, and one ending in
	    // '-' loses those dashes too.
	    var qry = @"SELECT
                                                                    rtrim(substr(replace(ltrim(UrlPath, '/'),'/','----------------------------------------------------------------------------------------'),1,80),'-') as Path,
                                                                    SUM(CASE WHEN DuplicateContentCount > 0 THEN 1 ELSE 0 END) as DuplicateContent,
                                                                    SUM(CASE WHEN DuplicateTitleCount > 0 THEN 1 ELSE 0 END) as DuplicateTitles,
                                                                    SUM(CASE WHEN DuplicateTitleAndMetaDescriptionCount > 0 THEN 1 ELSE 0 END) as DuplicateTitlesAndMetaDescriptions,
                                                                    SUM(CASE WHEN DuplicateMetaDescriptionCount > 0 THEN 1 ELSE 0 END) as DuplicateMetaDescriptions,
                                                                    SUM(CASE WHEN DuplicateH1Count > 0 THEN 1 ELSE 0 END) as DuplicateH1s,
                                                                    SUM(CASE WHEN DuplicateUrlCount > 0 THEN 1 ELSE 0 END) as DuplicateUrls,
                                                                    SUM(CASE WHEN NearDuplicateCount > 0 THEN 1 ELSE 0 END) as NearDuplicates
                                                                    FROM UrlResource
                                                                    WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0 AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0) AND
                                                                    (DuplicateContentCount > 0 OR DuplicateTitleCount > 0 OR DuplicateTitleAndMetaDescriptionCount > 0 OR DuplicateMetaDescriptionCount > 0 OR DuplicateH1Count > 0 OR DuplicateUrlCount > 0 OR NearDuplicateCount > 0)
                                                                    ";
		if (_templateNumber != default)
	    {
		    qry += " AND TemplateNumber = @TemplateNumber ";
	    }
	    var segmentIdSearch = string.Empty;
	    if (_segmentId != default)
	    {
		    // This is the same comma-wrapped LIKE pattern as the depth query, matching the id only
		    // as a whole comma-separated item.
		    segmentIdSearch = "%," + _segmentId + ",%";

		    qry += " AND Segments LIKE @SegmentId ";
	    }
	    
        // LIMIT caps the output at 250 groups; with no ORDER BY, the database decides which groups
        // are kept.
        qry += " GROUP BY Path LIMIT 250";

        var parameters = new
                         {
	                         TemplateNumber = _templateNumber,
	                         SegmentId = segmentIdSearch,
                         };

		var results = connection.Query<DuplicateStatistics>(qry, parameters, transaction);

        // Dapper's Query buffers rows into a list by default, so the Path edits made here stay on
        // the returned objects. The root path '/' reduces to an empty string and comes back as
        // '/'.
        foreach (var result in results)
        {
            result.Path = "/" + result.Path;
        }

        return results;
    }

}
