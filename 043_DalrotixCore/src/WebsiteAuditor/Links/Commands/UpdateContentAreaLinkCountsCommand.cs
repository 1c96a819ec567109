/*
 * Recomputes content-area link counts for each internal URL (UrlType 0) and writes them back to
 * UrlResource. URLs are read in pages of 500 ordered by Id, and each URL's links are loaded and
 * counted. Each page's updates are then written in one transaction through ExecuteWithTransaction
 * before the next page is read.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Commands
{
    internal class UpdateContentAreaLinkCountsCommand : DatabaseCommandBase
    {
        public override void Execute(IDbConnection connection)
        {
            var urlCount = connection.ExecuteScalar<long>("SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0");

            int batchSize = 500;
            // The page count rounds up, so 1,201 URLs give 3 pages, read at offsets 0, 500 and
            // 1,000.
            var batchCount = System.Math.Ceiling(urlCount / (decimal)batchSize);

            int rowsProcessed = 0;

            for (var i = 0; i < batchCount; i++)
            {
                string extra = string.Empty;
                
                // The first page gets no OFFSET clause, which is the same as offset 0.
                if (i > 0)
                {
                    var offset = (i * 500);
                    extra = $"OFFSET {offset}";
                }

                // ORDER BY Id keeps the paging stable. As long as UrlResource rows are not added
                // or removed in the meantime, consecutive LIMIT/OFFSET pages neither repeat nor
                // skip rows.
                var urls = connection.Query(@"SELECT Id, UrlHash
                                                  FROM UrlResource
                                                  WHERE UrlType = 0
                                                  ORDER BY Id
                                                  LIMIT 500
                                                  " + extra);

                var urlsToUpdate = new List<ContentAreaLinkCountUrlUpdate>();

                foreach (var url in urls)
                {
                    rowsProcessed++;

                    // Loads the links found on this URL that have Location 0; one such query runs
                    // per URL.
                    var links = connection
                        .Query<Link>(
                            "SELECT UrlHash, ParentUrlHash, IsNoFollow, IsInternal FROM Link WHERE ParentUrlHash = @UrlHash AND Location = 0",
                            new {Location = LinkLocation.Content, UrlHash = url.UrlHash}).ToList();

                    // A URL with no such links gets no update row, so its stored counts stay as
                    // they were.
                    if (links.Count == 0)
                    {
                        continue;
                    }

                    // Internal plus external covers every link, so the total equals links.Count.
                    // The nofollow count includes only links whose IsNofollow is true, not null.
                    var totalCount = links.LongCount(l => l.IsInternal) + links.LongCount(l => !l.IsInternal);
                    var internalCount = links.LongCount(l => l.IsInternal);
                    var externalCount = links.LongCount(l => !l.IsInternal);
                    var nofollowCount = links.LongCount(l => l.IsNofollow.HasValue && l.IsNofollow.Value);

                    var update = new ContentAreaLinkCountUrlUpdate
                    {
                        Id = url.Id,
                        ContentAreaLinkCount = totalCount,
                        ContentAreaInternalLinkCount = internalCount,
                        ContentAreaExternalLinkCount = externalCount,
                        ContentAreaRelNofollowLinkCount = nofollowCount,
                    };

                    urlsToUpdate.Add(update);
                }

                // Dapper runs the UPDATE once per item, so an empty list changes nothing.
                ExecuteWithTransaction(connection,
                    transaction =>
                    { 
                        connection.Execute(
                            @"UPDATE UrlResource SET
                                             ContentAreaLinkCount = @ContentAreaLinkCount,
                                             ContentAreaInternalLinkCount = @ContentAreaInternalLinkCount,
                                             ContentAreaExternalLinkCount = @ContentAreaExternalLinkCount,
                                             ContentAreaRelNofollowLinkCount = @ContentAreaRelNofollowLinkCount
                                             WHERE Id = @Id",
                            urlsToUpdate, transaction);
                    });
            }
        }

        public override void Validate()
        {
           
        }

        /// <summary>
        /// Holds one set of parameters for the UPDATE, bound by property name.
        /// </summary>
        private class ContentAreaLinkCountUrlUpdate
        {
            public long Id { get; set; }
            public long ContentAreaLinkCount { get; set; }
            public long ContentAreaInternalLinkCount { get; set; }
            public long ContentAreaExternalLinkCount { get; set; }
            public long ContentAreaRelNofollowLinkCount { get; set; }
        }
    }
}
