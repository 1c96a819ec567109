/*
 * Recomputes, inside the caller's transaction, how many other pages share each page's Open Graph
 * and X Card title and description. Update first clears the stored counts. It then copies the
 * eligible latest rows into a temp table. For each pair in Columns, it builds a second temp table
 * of repeated values and writes the counts back, matching on value and partition. Rows with a
 * unique, blank or out-of-scope value keep a NULL count.
 */
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Social;
/// <summary>
/// Calculates page-set duplicate counts for the scoped Open Graph and X Card
/// text fields once extraction has completed.
/// </summary>
public static class SocialDuplicateCounts
{
    /// <summary>
    /// Each pair names a text column on UrlResource and the column that receives its duplicate
    /// count. Adding a pair extends both the clearing step and the per-column loop.
    /// </summary>
    public static readonly IReadOnlyList<(string Column, string Count)> Columns =
    [
        ("OpenGraphTitle", "DuplicateOpenGraphTitleCount"),
        ("OpenGraphDescription", "DuplicateOpenGraphDescriptionCount"),
        ("TwitterCardTitle", "DuplicateTwitterCardTitleCount"),
        ("TwitterCardDescription", "DuplicateTwitterCardDescriptionCount")
    ];

    public static void Update(IDbConnection connection, IDbTransaction transaction, bool partitionByHreflang)
    {
        const string eligiblePageScope = """
            UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
            AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0)
            AND (IsPartOfPaginationSeries IS NULL OR IsPartOfPaginationSeries = 0)
            """;

        // Clearing first means a page whose value is no longer shared ends with NULL rather than a
        // stale count from an earlier run.
        var clearAssignments = string.Join(", ", Columns.Select(c => $"{c.Count} = NULL"));
        var hasStoredValue = string.Join(
            " OR ",
            Columns.Select(c => $"{c.Count} IS NOT NULL"));
        connection.Execute(
            $"UPDATE UrlResource SET {clearAssignments} WHERE {hasStoredValue};",
            transaction: transaction);

        // Duplicate reuse can leave an older row on the same URL. Restrict
        // duplicate detection to the latest current URL row, otherwise those
        // superseded rows can inflate every page's count and lose values on
        // remap/save.
        connection.Execute(
            "DROP TABLE IF EXISTS temp.tmp_social_current_page;",
            transaction: transaction);
        connection.Execute($"""
                            CREATE TEMP TABLE tmp_social_current_page AS
                            SELECT Id
                            FROM UrlResource
                            WHERE Id IN (SELECT MAX(Id) FROM UrlResource GROUP BY UrlHash)
                              AND {eligiblePageScope};
                            """, transaction: transaction);

        // With partitioning, values count as duplicates only within the same lowercased hreflang,
        // and a missing hreflang is grouped as Not Set. Without it, the constant puts every page
        // in one partition.
        var group = partitionByHreflang ? "LOWER(IFNULL(HrefLang, 'Not Set'))" : "''";
        foreach (var (column, countColumn) in Columns)
        {
            connection.Execute(
                "DROP TABLE IF EXISTS temp.tmp_social_dups;",
                transaction: transaction);

            // Dups is the number of other pages sharing the value, so three pages with the same
            // title each get 2. The HAVING clause keeps single-page values out of the table, and
            // blank or whitespace-only values are excluded.
            connection.Execute($"""
                                CREATE TEMP TABLE tmp_social_dups AS
                                SELECT {column} AS Value, {group} AS Partition, COUNT(DISTINCT UrlHash) - 1 AS Dups
                                FROM UrlResource
                                WHERE {"UrlResource.Id IN (SELECT Id FROM temp.tmp_social_current_page)"} AND {column} IS NOT NULL AND TRIM({column}) <> ''
                                GROUP BY {column}, {group}
                                HAVING COUNT(DISTINCT UrlHash) > 1;
                                """, transaction: transaction);
            // The Replace qualifies HrefLang with the table name so the partition expression reads
            // the row being updated. The constant used without partitioning contains nothing to
            // replace.
            connection.Execute($"""
                                UPDATE UrlResource
                                SET {countColumn} = d.Dups
                                FROM temp.tmp_social_dups d
                                WHERE {"UrlResource.Id IN (SELECT Id FROM temp.tmp_social_current_page)"}
                                  AND UrlResource.{column} = d.Value
                                  AND {group.Replace("HrefLang", "UrlResource.HrefLang", StringComparison.Ordinal)} = d.Partition;
                                """, transaction: transaction);
        }

        connection.Execute(
            "DROP TABLE IF EXISTS temp.tmp_social_dups;",
            transaction: transaction);
        connection.Execute(
            "DROP TABLE IF EXISTS temp.tmp_social_current_page;",
            transaction: transaction);
    }
}
