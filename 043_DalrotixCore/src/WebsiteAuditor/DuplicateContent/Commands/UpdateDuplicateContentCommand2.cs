using System;
using System.Threading;
using Dapper;
using Microsoft.Data.Sqlite;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Commands
{
    public class UpdateDuplicateContentCommand2 : ProcessDatabaseCommand
    {
        /// <summary>
        /// Only Settings.DoInternationalAnalysis is read from the crawl, and it chooses the
        /// grouping used in Execute.
        /// </summary>
        readonly WebsiteAuditCrawl _websiteAuditCrawl;

        /// <summary>
        /// The progress callback and the cancellation token go to the base class. The crawl is kept
        /// for the grouping decision.
        /// </summary>
        public UpdateDuplicateContentCommand2(
            WebsiteAuditCrawl websiteAuditCrawl,
            Action<string, int, int, int> message,
            CancellationToken cancellationToken) : base(message, cancellationToken)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
        }

        /// <summary>
        /// The steps must run in this order, because the hreflang check sets the flag that the
        /// final transaction reads to choose its branch.
        /// </summary>
        public override void Execute(IDatabaseSession databaseSession)
        {
            Query(databaseSession, (conn, _) =>
            {
                // Tune pragmas for this bulk operation (no WAL changes).
                conn.Execute("PRAGMA temp_store=MEMORY;");
                conn.Execute("PRAGMA mmap_size=268435456;"); // 256 MB
                // On a locked database, statements wait up to 5000 ms before failing with a busy
                // error.
                conn.Execute("PRAGMA busy_timeout=5000;");
                conn.Execute("PRAGMA optimize;");
            });

            // Check whether HreflangAnnotation table exists and has rows.
            bool hasHreflang = false;
            // The check runs in its own Query and catches its own errors, so a missing table only
            // turns off the hreflang-aware branch.
            Query(databaseSession, (conn, _) =>
            {
                try
                {
                    // LIMIT 1 applies to the single row that COUNT returns, not to the rows it
                    // counts, so the result is the full row count; any count above zero sets the
                    // flag.
                    hasHreflang = conn.ExecuteScalar<int>(
                        "SELECT COUNT(1) FROM HreflangAnnotation LIMIT 1;") > 0;
                }
                catch
                {
                    // An error here, such as the table not existing in this database, is treated
                    // the same as an empty table.
                    hasHreflang = false;
                }
            });

            // Progress is reported as step 1 of 10. Only steps 1 and 10 are sent by this command.
            SendMessage("Analyzing duplicate content fields", 1, 10);

            // Both branches run drop, create, update and drop inside one transaction, tx, which is
            // committed only after the branch finishes. The temp table is dropped first in case a
            // previous run on this connection left one behind, and dropped again at the end to
            // release it.
            Query(databaseSession, (conn, tx) =>
            {
                // In both branches, each subquery groups the pages that pass the shared filter on
                // UrlType, CrawlStatus, ContentType, IndexableStatus and pagination canonical.
                // Null and zero hashes are skipped, and only groups with more than one member are
                // kept, with Dups set to COUNT minus 1. For example, three pages with the same
                // title hash each get DuplicateTitleCount 2. A page with a unique or missing hash
                // matches no group, so its LEFT JOIN value is null and COALESCE turns it into 0.
                // The outer WHERE applies the same filter, so pages outside it are never written
                // and keep their earlier counts. In the hreflang branch, IFNULL maps a null
                // HrefLang to 'Not Set', so pages without hreflang form a group of their own. For
                // example, two pages that share a title, one "en" and one "de", get 0 each there
                // but 1 each in the plain branch. The title-and-description group needs both
                // hashes present and non-zero.
                if (!_websiteAuditCrawl.Settings.DoInternationalAnalysis || !hasHreflang)
                {
                    // Drop temp table if exists
                    conn.Execute("DROP TABLE IF EXISTS temp.tmp_dup_counts;", transaction: tx);

                    // Create an optimized temp table (without HL in grouping).
                    conn.Execute(@"
                        CREATE TEMP TABLE tmp_dup_counts AS
                        SELECT
                            ur.Id,
                            COALESCE(t.Dups, 0) AS DuplicateTitleCount,
                            COALESCE(m.Dups, 0) AS DuplicateMetaDescriptionCount,
                            COALESCE(tm.Dups, 0) AS DuplicateTitleAndMetaDescriptionCount,
                            COALESCE(h.Dups, 0) AS DuplicateH1Count
                        FROM UrlResource ur
                        LEFT JOIN (
                            SELECT TitleHash, (COUNT(*) - 1) AS Dups
                            FROM UrlResource
                            WHERE 
                        UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                        AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0) AND TitleHash IS NOT NULL AND TitleHash <> 0
                            GROUP BY TitleHash
                            HAVING COUNT(*) > 1
                        ) t ON ur.TitleHash = t.TitleHash
                              AND ur.TitleHash IS NOT NULL AND ur.TitleHash <> 0
                        LEFT JOIN (
                            SELECT MetaDescriptionHash, (COUNT(*) - 1) AS Dups
                            FROM UrlResource
                            WHERE 
                        UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                        AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0) AND MetaDescriptionHash IS NOT NULL AND MetaDescriptionHash <> 0
                            GROUP BY MetaDescriptionHash
                            HAVING COUNT(*) > 1
                        ) m ON ur.MetaDescriptionHash = m.MetaDescriptionHash
                              AND ur.MetaDescriptionHash IS NOT NULL AND ur.MetaDescriptionHash <> 0
                        LEFT JOIN (
                            SELECT TitleHash, MetaDescriptionHash, (COUNT(*) - 1) AS Dups
                            FROM UrlResource
                            WHERE 
                        UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                        AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0)
                              AND TitleHash IS NOT NULL AND TitleHash <> 0
                              AND MetaDescriptionHash IS NOT NULL AND MetaDescriptionHash <> 0
                            GROUP BY TitleHash, MetaDescriptionHash
                            HAVING COUNT(*) > 1
                        ) tm ON ur.TitleHash = tm.TitleHash AND ur.MetaDescriptionHash = tm.MetaDescriptionHash
                               AND ur.TitleHash IS NOT NULL AND ur.TitleHash <> 0
                               AND ur.MetaDescriptionHash IS NOT NULL AND ur.MetaDescriptionHash <> 0
                        LEFT JOIN (
                            SELECT Header1Hash, (COUNT(*) - 1) AS Dups
                            FROM UrlResource
                            WHERE 
                        UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                        AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0) AND Header1Hash IS NOT NULL AND Header1Hash <> 0
                            GROUP BY Header1Hash
                            HAVING COUNT(*) > 1
                        ) h ON ur.Header1Hash = h.Header1Hash
                              AND ur.Header1Hash IS NOT NULL AND ur.Header1Hash <> 0
                        WHERE ur.
                        UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                        AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0);", transaction: tx);

                    // Apply updates using the relatively quick update from temp table.
                    conn.Execute(@"
                        UPDATE UrlResource
                        SET DuplicateTitleCount = d.DuplicateTitleCount,
                            DuplicateMetaDescriptionCount = d.DuplicateMetaDescriptionCount,
                            DuplicateTitleAndMetaDescriptionCount = d.DuplicateTitleAndMetaDescriptionCount,
                            DuplicateH1Count = d.DuplicateH1Count
                        FROM temp.tmp_dup_counts d
                        WHERE UrlResource.Id = d.Id;", transaction: tx);

                    // Drop temp table
                    conn.Execute("DROP TABLE IF EXISTS temp.tmp_dup_counts;", transaction: tx);
                }
                else
                {
                    // Drop temp table if exists
                    conn.Execute("DROP TABLE IF EXISTS temp.tmp_dup_counts;", transaction: tx);

                    // Create an optimized temp table (hreflang-aware grouping).
                    conn.Execute(@"
                        CREATE TEMP TABLE tmp_dup_counts AS
                        SELECT
                            ur.Id,
                            COALESCE(t.Dups, 0) AS DuplicateTitleCount,
                            COALESCE(m.Dups, 0) AS DuplicateMetaDescriptionCount,
                            COALESCE(tm.Dups, 0) AS DuplicateTitleAndMetaDescriptionCount,
                            COALESCE(h.Dups, 0) AS DuplicateH1Count
                        FROM UrlResource ur
                        LEFT JOIN (
                            SELECT TitleHash, IFNULL(HrefLang,'Not Set') AS HL, (COUNT(*) - 1) AS Dups
                            FROM UrlResource
                            WHERE 
                        UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                        AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0) AND TitleHash IS NOT NULL AND TitleHash <> 0
                            GROUP BY TitleHash, HL
                            HAVING COUNT(*) > 1
                        ) t ON ur.TitleHash = t.TitleHash
                              AND t.HL = IFNULL(ur.HrefLang,'Not Set')
                              AND ur.TitleHash IS NOT NULL AND ur.TitleHash <> 0
                        LEFT JOIN (
                            SELECT MetaDescriptionHash, IFNULL(HrefLang,'Not Set') AS HL, (COUNT(*) - 1) AS Dups
                            FROM UrlResource
                            WHERE 
                        UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                        AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0) AND MetaDescriptionHash IS NOT NULL AND MetaDescriptionHash <> 0
                            GROUP BY MetaDescriptionHash, HL
                            HAVING COUNT(*) > 1
                        ) m ON ur.MetaDescriptionHash = m.MetaDescriptionHash
                              AND m.HL = IFNULL(ur.HrefLang,'Not Set')
                              AND ur.MetaDescriptionHash IS NOT NULL AND ur.MetaDescriptionHash <> 0
                        LEFT JOIN (
                            SELECT TitleHash, MetaDescriptionHash, IFNULL(HrefLang,'Not Set') AS HL, (COUNT(*) - 1) AS Dups
                            FROM UrlResource
                            WHERE 
                        UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                        AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0)
                              AND TitleHash IS NOT NULL AND TitleHash <> 0
                              AND MetaDescriptionHash IS NOT NULL AND MetaDescriptionHash <> 0
                            GROUP BY TitleHash, MetaDescriptionHash, HL
                            HAVING COUNT(*) > 1
                        ) tm ON ur.TitleHash = tm.TitleHash AND ur.MetaDescriptionHash = tm.MetaDescriptionHash
                               AND tm.HL = IFNULL(ur.HrefLang,'Not Set')
                               AND ur.TitleHash IS NOT NULL AND ur.TitleHash <> 0
                               AND ur.MetaDescriptionHash IS NOT NULL AND ur.MetaDescriptionHash <> 0
                        LEFT JOIN (
                            SELECT Header1Hash, IFNULL(HrefLang,'Not Set') AS HL, (COUNT(*) - 1) AS Dups
                            FROM UrlResource
                            WHERE 
                        UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                        AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0) AND Header1Hash IS NOT NULL AND Header1Hash <> 0
                            GROUP BY Header1Hash, HL
                            HAVING COUNT(*) > 1
                        ) h ON ur.Header1Hash = h.Header1Hash
                              AND h.HL = IFNULL(ur.HrefLang,'Not Set')
                              AND ur.Header1Hash IS NOT NULL AND ur.Header1Hash <> 0
                        WHERE ur.
                        UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                        AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0);", transaction: tx);

                    // Apply updates using the relatively quick update from temp table.
                    conn.Execute(@"
                        UPDATE UrlResource
                        SET DuplicateTitleCount = d.DuplicateTitleCount,
                            DuplicateMetaDescriptionCount = d.DuplicateMetaDescriptionCount,
                            DuplicateTitleAndMetaDescriptionCount = d.DuplicateTitleAndMetaDescriptionCount,
                            DuplicateH1Count = d.DuplicateH1Count
                        FROM temp.tmp_dup_counts d
                        WHERE UrlResource.Id = d.Id;", transaction: tx);

                    // Drop temp table
                    conn.Execute("DROP TABLE IF EXISTS temp.tmp_dup_counts;", transaction: tx);
                }

                // The commit makes every count update visible at once. It runs only when the drop,
                // create, update and drop statements all complete without throwing.
                tx.Commit();
            });

            // Completion is reported as step 10 of 10 once the transaction's Query call has
            // returned.
            SendMessage("Completed duplicate content field analysis", 10, 10);
        }
    }
}
