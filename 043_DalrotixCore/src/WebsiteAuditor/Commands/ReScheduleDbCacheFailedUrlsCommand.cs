/*
 * Moves URLs with failed or zero-size results from UrlResource back into the PageToCrawl queue,
 * then removes duplicate queue entries. Each group is copied with an INSERT…SELECT and then
 * deleted from UrlResource, so a URL does not stay in both tables; the copy has to run before the
 * delete, since deleting first would leave nothing to copy. All statements share the caller's
 * transaction, so a rollback by the caller undoes any rows already moved.
 */
using Dapper;
using Serilog;
using Dalrotix.Common;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    public sealed class ReScheduleDbCacheFailedUrlsCommand : DatabaseCommandBase
    {
        #region Fields

        /// <summary>
        /// When true, NotFound joins Error, Forbidden and Timeout in the set of statuses that get
        /// re-queued.
        /// </summary>
        private readonly bool _includeNotFounds;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="ReScheduleDbCacheFailedUrlsCommand" /> class.
        /// </summary>
        public ReScheduleDbCacheFailedUrlsCommand(bool includeNotFounds) => _includeNotFounds = includeNotFounds;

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

            // IsInternal becomes 1 when UrlType is 0 or 3 and 0 otherwise, and CrawlDepth keeps
            // Depth when present, else takes a value chosen by CrawlSource. For example, a row
            // with null Depth and CrawlSource 2 is queued at depth 600000000, while one with Depth
            // 4 stays at 4 whatever its source.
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

            // Dapper expands the status list into one parameter per item for the IN clause; the
            // insert and the delete use the same list, so the delete removes the same rows the
            // insert copied.
            connection.Execute(insertFailedSql, new { Status = statuses }, transaction);
            connection.Execute(deleteFailedSql, new { Status = statuses }, transaction);

            // Second group: rows with UrlType 0, CrawlStatus 1 and ContentType 1 whose
            // FileByteSize is null or below 1. They use the same column mapping and the same
            // copy-then-delete order.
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

            connection.Execute(insertDuplicatesSql, new { }, transaction);
            connection.Execute(deleteDuplicatesSql, new { }, transaction);

            // Both inserts can add a URL that was already queued, so only the lowest Id per
            // UriHash is kept; rows with Id 5 and 9 sharing a hash leave just 5.
            var deleteSql = @"DELETE FROM PageToCrawl WHERE Id NOT IN (SELECT min(Id) FROM PageToCrawl GROUP BY UriHash)";
            connection.Execute(deleteSql, new { }, transaction);
        }

        #endregion
    }
}
