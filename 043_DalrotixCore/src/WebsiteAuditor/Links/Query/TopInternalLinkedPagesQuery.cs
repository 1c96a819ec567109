/*
 * Returns the URLs with the most internal followed inlink URLs, up to a page limit that defaults
 * to 50. Rows are restricted to UrlType 0, ContentType 1, Indexable = 1 and a positive
 * InternalFollowedInlinkUrlCount. Optional template and segment filters narrow the rows further.
 * Results are sorted by that count and then by InternalFollowInlinkCount, both descending.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public class TopInternalLinkedPagesQuery : ISavedDatabaseQuery<List<TopInternalLinkedPagesQuery.InternalLinkedPage>>
    {
        private readonly int _numberOfPages;
        private readonly int _templateNumber;
        private readonly int _segmentId;

        public TopInternalLinkedPagesQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
            _numberOfPages = 50;
        }

        /// <summary>
        /// A call with no arguments binds here rather than to the optional-parameter constructor,
        /// because C# prefers the candidate that needs no default filled in.
        /// </summary>
        public TopInternalLinkedPagesQuery()
        {
            _numberOfPages = 50;
        }

        /// <summary>
        /// Only the limit is set, so both filters stay at zero and are not applied.
        /// </summary>
        public TopInternalLinkedPagesQuery(int numberOfPages = 50)
        {
            _numberOfPages = numberOfPages;
        }
        
        public List<InternalLinkedPage> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var query = @"SELECT Url, HttpStatus, InternalFollowedInlinkUrlCount, InternalFollowInlinkCount, Depth
                        FROM UrlResource
                        WHERE UrlType = 0 AND ContentType = 1 AND Indexable = 1 AND InternalFollowedInlinkUrlCount > 0 ";
            
            if (_templateNumber != 0)
            {
                query += " AND TemplateNumber = @TemplateNumber ";
            }
            var segmentIdFilter = string.Empty;
            if (_segmentId != 0)
            {
                // The "%,{id},%" pattern matches the segment id only as a whole comma-delimited
                // entry.
                segmentIdFilter = $"%,{_segmentId},%";
                query += " AND Segments LIKE @SegmentId ";
            }

            // The limit is written into the SQL text directly. Rows tied on both counts have no
            // further ordering.
            query += $" ORDER BY InternalFollowedInlinkUrlCount DESC, InternalFollowInlinkCount DESC LIMIT {this._numberOfPages}";

            return connection.Query<InternalLinkedPage>(
                query,
                new
                {
                    TemplateNumber = _templateNumber,
                    SegmentId = segmentIdFilter
                }, transaction: transaction).AsList();
        }

        /// <summary>
        /// One ranked page: URL, status, both inlink counts and depth.
        /// </summary>
        public class InternalLinkedPage
        {
            public string Url { get; set; }

            public int InternalFollowedInlinkUrlCount { get; set; }

            public int InternalFollowInlinkCount { get; set; }

            public int Depth { get; set; }
            
            public int HttpStatus { get; set; }
        }
    }
}
