/*
 * Re-queues URLs whose UrlResource record shows a failed crawl status, together with zero-size
 * rows matching a fixed UrlType, CrawlStatus and ContentType filter, by copying them into
 * PageToCrawl and then deleting them from UrlResource. The two copy-then-delete pairs run before a
 * final pass that drops duplicate queue entries by UriHash. Because each SELECT reads UrlResource,
 * reversing a pair would copy nothing. The statement text matches
 * ReScheduleDbCacheFailedUrlsCommand.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    public sealed class ReScheduledFailedUrlsCommand : DatabaseCommandBase
    {
        #region Fields

        /// <summary>
        /// Adds CrawlStatus.NotFound to the re-queued statuses when set; the other three statuses
        /// are always included.
        /// </summary>
        private readonly bool _includeNotFounds;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="ReScheduledFailedUrlsCommand" /> class.
        /// </summary>
        public ReScheduledFailedUrlsCommand(bool includeNotFounds) => _includeNotFounds = includeNotFounds;

        #endregion

        #region Overridden Methods

        /// <inheritdoc />
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var statuses = new List<CrawlStatus>();
            statuses.Add(CrawlStatus.Error);
            statuses.Add(CrawlStatus.Forbidden);
            statuses.Add(CrawlStatus.Timeout);
            if (_includeNotFounds)
                statuses.Add(CrawlStatus.NotFound);

            // IsInternal comes from UrlType (0 and 3 give 1, any other value 0). CrawlDepth uses
            // Depth when it is not null, otherwise a fixed value per CrawlSource: 0 gives 1, 1
            // gives 500000000, 2 gives 600000000, 3 gives 700000000 and anything else 900000000,
            // so a row with null Depth and CrawlSource 7 is queued at 900000000.
            var insertFailedSql = $@"INSERT INTO PageToCrawl 
                                          (Url, UriHash, Source, ParentUrl, IsInternal, CrawlDepth, IsSubDomain, FoundInCrawl, FoundInSitemap, FoundInGoogleAnalytics, FoundInGoogleSearchConsole, FoundInUrlList, CrawlSource)
                                    SELECT Url, UrlHash, UrlSource, ParentUrl, CASE UrlType
                                         WHEN 0 THEN 1
                                         WHEN 3 THEN 1
                                         ELSE 0
                                    END, CASE WHEN Depth IS NULL THEN
                                            CASE CrawlSource
                                               WHEN 0 THEN 1
                                               WHEN 1 THEN 500000000
                                               WHEN 2 THEN 600000000
                                               WHEN 3 THEN 700000000
                                               ELSE 900000000
                                            END
                                         ELSE Depth
                                    END, IsSubDomain, FoundInCrawl, FoundInSitemap, FoundInGoogleAnalytics, FoundInGoogleSearchConsole, FoundInUrlList, CrawlSource
                                    FROM UrlResource
                                    WHERE CrawlStatus IN @status";

            var deleteFailedSql = @"DELETE FROM UrlResource WHERE CrawlStatus IN @status";

            // The same statuses list feeds both statements, so the delete removes just the rows
            // the insert copied, with Dapper expanding the list for the IN clause.
            connection.Execute(insertFailedSql, new { Status = statuses }, transaction);
            connection.Execute(deleteFailedSql, new { Status = statuses }, transaction);

            var insertDuplicatesSql = $@"INSERT INTO PageToCrawl 
                                          (Url, UriHash, Source, ParentUrl, IsInternal, CrawlDepth, IsSubDomain, FoundInCrawl, FoundInSitemap, FoundInGoogleAnalytics, FoundInGoogleSearchConsole, FoundInUrlList, CrawlSource)
                                    SELECT Url, UrlHash, UrlSource, ParentUrl, CASE UrlType
                                         WHEN 0 THEN 1
                                         WHEN 3 THEN 1
                                         ELSE 0
                                    END, CASE WHEN Depth IS NULL THEN
                                            CASE CrawlSource
                                               WHEN 0 THEN 1
                                               WHEN 1 THEN 500000000
                                               WHEN 2 THEN 600000000
                                               WHEN 3 THEN 700000000
                                               ELSE 900000000
                                            END
                                         ELSE Depth
                                    END, IsSubDomain, FoundInCrawl, FoundInSitemap, FoundInGoogleAnalytics, FoundInGoogleSearchConsole, FoundInUrlList, CrawlSource
                                    FROM UrlResource
                                    WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND (FileByteSize IS NULL OR FileByteSize < 1)";

            var deleteDuplicatesSql =
                $@"DELETE FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND (FileByteSize IS NULL OR FileByteSize < 1)";

            // An empty anonymous object is passed because these two statements bind no parameters.
            connection.Execute(insertDuplicatesSql, new { }, transaction);
            connection.Execute(deleteDuplicatesSql, new { }, transaction);

            // A URL can now be in PageToCrawl twice, once from before and once from these copies,
            // so every row except the smallest Id in each UriHash group is deleted; three rows
            // with Ids 2, 8 and 11 sharing one hash keep only 2.
            var deleteSql = @"DELETE FROM PageToCrawl WHERE Id NOT IN (SELECT min(Id) FROM PageToCrawl GROUP BY UriHash)";
            connection.Execute(deleteSql, new { }, transaction);
        }

        #endregion
    }
}
