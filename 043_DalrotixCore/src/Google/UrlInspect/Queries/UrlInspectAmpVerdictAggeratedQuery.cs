/*
 * Counts the crawl's internal HTML URLs by AMP verdict for a chart of name/count pairs. The count
 * can be narrowed to one template and one segment. The SQL maps verdict codes 1–4 to labels and
 * groups by the raw code. Execute appends the optional filters to the SQL before grouping, runs it
 * through Dapper, and then drops rows whose code had no label.
 */
using Dapper;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.Google.UrlInspect.Queries
{
    public class UrlInspectAmpVerdictAggeratedQuery : ISavedDatabaseQuery<IEnumerable<PropertyCountItem>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;

        /// <summary>
        /// Leaves both filters at 0, so Execute counts every inspected internal HTML URL.
        /// </summary>
        public UrlInspectAmpVerdictAggeratedQuery()
        {

        }

        /// <summary>
        /// A value of 0 for either argument means that filter is not applied.
        /// </summary>
        public UrlInspectAmpVerdictAggeratedQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public IEnumerable<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var sql = @"SELECT 
                                    CASE 
                                    WHEN UrlInspectAmpVerdict = 1 THEN 'Valid' 
                                    WHEN UrlInspectAmpVerdict = 2 THEN 'Warnings' 
                                    WHEN UrlInspectAmpVerdict = 3 THEN 'Error' 
                                    WHEN UrlInspectAmpVerdict = 4 THEN 'Excluded' 
                                    ELSE '' END as Name, 
                                    COUNT(0) as Count 
                                 FROM UrlResource 
                                 WHERE UrlType = @UrlType AND ContentType = @ContentType AND UrlInspectAmpVerdict IS NOT NULL 
                                 ";

            // Zero is the int default, so template number 0 cannot be filtered on by itself.
            if (_templateNumber != default)
            {
                sql += " AND TemplateNumber = @TemplateNumber ";
            }

            var segmentValue = string.Empty;
            if (_segmentId != default)
            {
                // For a segment id of 7 the pattern is "%,7,%". It only matches if the stored
                // Segments text has the id wrapped in commas on both sides. When no segment is
                // set, the empty string is still bound but the SQL never refers to it.
                segmentValue = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            // The GROUP BY must come after every WHERE clause, which is why it is appended last.
            sql += " GROUP BY UrlInspectAmpVerdict";

            // Dapper maps the Name and Count columns onto PropertyCountItem.
            var query = connection.Query<PropertyCountItem>(sql, new
            {
                UrlType = UrlType.Internal,
                ContentType = ContentType.HTML,
                TemplateNumber = _templateNumber,
                SegmentId = segmentValue
            }, transaction);

            // A code outside 1–4 falls into the ELSE branch and gets an empty Name. Such rows are
            // dropped here instead of being shown as a nameless bucket.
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
}
