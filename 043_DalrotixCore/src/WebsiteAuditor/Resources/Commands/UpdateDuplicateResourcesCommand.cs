using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Threading;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Commands;

public class UpdateDuplicateResourcesCommand : ProcessDatabaseCommand
{
    public UpdateDuplicateResourcesCommand(Action<string, int, int, int> message, CancellationToken cancellationToken) : base(message, cancellationToken)
    {
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        Query(databaseSession, (conn, _) =>
        {
            conn.Execute("PRAGMA temp_store=MEMORY;");
            conn.Execute("PRAGMA mmap_size=268435456;");
            conn.Execute("PRAGMA busy_timeout=5000;");
            conn.Execute("PRAGMA optimize;");
        });

        var total = 0;

        // This total covers rows with a NULL body hash as well, so it can be larger than the
        // number of rows that get a nonzero count.
        Query(databaseSession, (conn, _) =>
        {
            total = conn.ExecuteScalar<int>(@"SELECT COUNT(1)
                      FROM UrlResource
                      WHERE CrawlStatus = @Success
                        AND ContentType IN (@Css, @Js);",
                new { Success = (int)CrawlStatus.Success, Css = (int)Dalrotix.Core.Http.ContentType.CSS, Js = (int)Dalrotix.Core.Http.ContentType.Javascript });
        });

        SendMessage("Finding duplicate resources", 0, total);

        Query(databaseSession, (conn, tx) =>
        {
            // Dropping any leftover temp table first keeps the CREATE TABLE AS below from failing
            // when it is run again on the same connection.
            conn.Execute("DROP TABLE IF EXISTS temp.tmp_dup;", transaction: tx);
            // Each group's Duplicates is its row count minus one, so three identical files give 2
            // on each row. HAVING drops groups of one, and NULL hashes are excluded, so unique
            // files never appear in the temp table.
            conn.Execute(@"
                    CREATE TEMP TABLE temp.tmp_dup AS
                    SELECT
                        ResponseBodyHash,
                        FileByteSize,
                        NormalisedUrlHash,
                        ContentType,
                        (COUNT(*) - 1) AS Duplicates
                    FROM UrlResource
                    WHERE CrawlStatus = @Success
                      AND ContentType IN (@Css, @Js)
                      AND ResponseBodyHash IS NOT NULL
                    GROUP BY ResponseBodyHash, FileByteSize, NormalisedUrlHash, ContentType
                    HAVING COUNT(*) > 1;"
                , new { Success = (int)CrawlStatus.Success, Css = (int)Dalrotix.Core.Http.ContentType.CSS, Js = (int)Dalrotix.Core.Http.ContentType.Javascript }
                , transaction: tx);

            // Rows are joined to their group on all four keys. The CASE expressions change only
            // the column for the row's own type, so a CSS row's DuplicateJSResource is left as it
            // was.
            conn.Execute(@"
                    UPDATE UrlResource
                    SET
                      DuplicateCssResource = CASE
                        WHEN ContentType = @Css THEN COALESCE(d.Duplicates, 0)
                        ELSE DuplicateCssResource
                      END,
                      DuplicateJSResource = CASE
                        WHEN ContentType = @Js THEN COALESCE(d.Duplicates, 0)
                        ELSE DuplicateJSResource
                      END
                    FROM temp.tmp_dup d
                    WHERE UrlResource.CrawlStatus = @Success
                      AND UrlResource.ContentType IN (@Css, @Js)
                      AND d.ResponseBodyHash   = UrlResource.ResponseBodyHash
                      AND d.FileByteSize       = UrlResource.FileByteSize
                      AND d.NormalisedUrlHash  = UrlResource.NormalisedUrlHash
                      AND d.ContentType        = UrlResource.ContentType;"
            , new { Success = (int)CrawlStatus.Success, Css = (int)Dalrotix.Core.Http.ContentType.CSS, Js = (int)Dalrotix.Core.Http.ContentType.Javascript }
            , transaction: tx);            
            
            // Rows that matched no group still hold NULL after the previous update. This sets the
            // column for their own type to 0, so every CSS or JS row ends with a number.
            conn.Execute(@"
                    UPDATE UrlResource
                    SET
                      DuplicateCssResource = CASE WHEN ContentType = @Css AND DuplicateCssResource IS NULL THEN 0 ELSE DuplicateCssResource END,
                      DuplicateJSResource = CASE WHEN ContentType = @Js AND DuplicateJSResource IS NULL THEN 0 ELSE DuplicateJSResource END
                    WHERE CrawlStatus = @Success
                      AND ContentType IN (@Css, @Js)
                      AND (DuplicateCssResource IS NULL OR DuplicateJSResource IS NULL);"
            , new { Success = (int)CrawlStatus.Success, Css = (int)Dalrotix.Core.Http.ContentType.CSS, Js = (int)Dalrotix.Core.Http.ContentType.Javascript }
            , transaction: tx);

            // Commits the creation of the temp table and both updates together as one unit.
            tx.Commit();
        });

        SendMessage($"Completed duplicate information for {total} resources", total, total);
    }
}
