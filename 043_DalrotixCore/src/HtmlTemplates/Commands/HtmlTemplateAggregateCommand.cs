/*
 * Rebuilds the HtmlTemplate table from counts of crawled URLs grouped by template number and
 * auto-assigned name, then writes the chosen display names back onto UrlResource. The buckets are
 * read and filtered, capped at 50 with the homepage first, and names that repeat are numbered. The
 * table is then replaced and the URLs updated. The order matters: HtmlTemplate must be filled
 * before the two UrlResource updates, because both join against it. The partial indexes and
 * AnalyzeDatabase come last.
 */
using System.Data;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.Utilities;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using ZLinq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions;
// ReSharper disable InconsistentNaming

namespace Dalrotix.Core.HtmlTemplates.Commands;

public class HtmlTemplateAggregateCommand : ProcessDatabaseCommand
{
    private readonly Serilog.ILogger _logger;

    public HtmlTemplateAggregateCommand(
        WebsiteAuditCrawl websiteAuditCrawl,
        Action<string, int, int, int> message,
        CancellationToken cancellationToken) : base(message, cancellationToken)
    {
        // Logger is scoped to the runtime type; CreateIndex uses it to log index names and
        // timings.
        _logger = Logger.ForContext(GetType());
    }

    /// <summary>
    /// Groups URLs into buckets by TemplateNumber and AutoTemplateName. Null template numbers and
    /// the -999999998 marker are excluded, so the COALESCE on TemplateNumber never applies. A null
    /// name becomes 'Unclassified'. The SQL ordering is replaced by the in-memory sort below.
    /// </summary>
    private static readonly string SelectSql = @"
                SELECT
                    COALESCE(TemplateNumber, 0) AS TemplateNumber,
                    COALESCE(AutoTemplateName, 'Unclassified') AS AutoTemplateName,
                    COUNT(*) AS Count
                FROM
                    UrlResource
                WHERE
                    UrlType = 0
                    AND CrawlStatus = 1
                    AND ContentType = 1
                    AND TemplateNumber IS NOT NULL
                    AND TemplateNumber <> -999999998
                GROUP BY
                    TemplateNumber,
                    AutoTemplateName
                ORDER BY
                    Count DESC";

    public override void Execute(IDatabaseSession databaseSession)
    {
        databaseSession.Execute((connection, transaction) =>
        {
            // Partial index created before the grouping query so that query and the later updates
            // can use it; IF NOT EXISTS makes repeated runs harmless.
            connection.Execute(@"
                    CREATE INDEX IF NOT EXISTS idx_urlresource_templatenumber
                    ON UrlResource(TemplateNumber)
                    WHERE TemplateNumber IS NOT NULL", transaction: transaction);
        });

        // Drops template number 0, sorts Homepage buckets ahead of all others, then by count, and
        // keeps at most 50. Example: with 60 buckets where Homepage has Count 1, Homepage comes
        // first, followed by the 49 largest of the rest.
        var htmlTemplates = databaseSession.Query(
                (connection, transaction) =>
                    connection.Query<HtmlTemplate>(SelectSql, transaction: transaction).AsList())
            .AsValueEnumerable()
            .Where(t => t.TemplateNumber != 0)
            .OrderByDescending(t => t.AutoTemplateName.Equals("Homepage", StringComparison.Ordinal))
            .ThenByDescending(t => t.Count)
            .Take(50)
            .ToArray();

        var templateNumbersToSave = new List<HtmlTemplate>(50);

        for (var index = 0; index < htmlTemplates.Length; index++)
        {
            var htmlTemplate = htmlTemplates[index];

            // Buckets holding a single URL are dropped unless they are the homepage.
            if (htmlTemplate.Count > 1 ||
                htmlTemplate.AutoTemplateName.Equals("Homepage", StringComparison.Ordinal))
            {
                templateNumbersToSave.Add(htmlTemplate);
            }
        }

        // If every bucket has Count 1 and none is Homepage, the filter leaves nothing, so all
        // capped buckets are kept rather than writing an empty table.
        if (templateNumbersToSave.Count == 0)
        {
            templateNumbersToSave.AddRange(htmlTemplates);
        }

        var countByAutoName = new Dictionary<string, int>(templateNumbersToSave.Count, StringComparer.Ordinal);
        foreach (var htmlTemplate in templateNumbersToSave)
        {
            var autoName = htmlTemplate.AutoTemplateName;
            // Returns a reference to the dictionary slot in one lookup. A new key gets a default 0
            // slot, so exists is false and the count starts at 1.
            ref var count = ref CollectionsMarshal.GetValueRefOrAddDefault(countByAutoName, autoName, out var exists);
            count = exists ? count + 1 : 1;
        }

        // For each auto name, walks the list in its sorted order and numbers the matches. Example:
        // three "Product" buckets become "Product 1", "Product 2" and "Product 3", while a single
        // "Blog" bucket stays "Blog". Only template objects are modified, not the dictionary, so
        // enumerating Keys is unaffected.
        foreach (var autoName in countByAutoName.Keys)
        {
            var totalCount = countByAutoName[autoName];
            var duplicateIndex = 0;
            foreach (var htmlTemplate in templateNumbersToSave)
            {
                if (!string.Equals(htmlTemplate.AutoTemplateName, autoName, StringComparison.Ordinal))
                {
                    continue;
                }

                duplicateIndex++;

                // First duplicate displays as the pre-existing pattern ("Name 1"),
                // subsequent duplicates continue ("Name 2", "Name 3", ...) so all
                // duplicate siblings are still disambiguated on the WHT page.
                if (totalCount == 1 && duplicateIndex == 1)
                {
                    htmlTemplate.Name = htmlTemplate.AutoTemplateName;
                }
                else
                {
                    htmlTemplate.Name = $"{htmlTemplate.AutoTemplateName} {duplicateIndex}";
                }
            }
        }

        databaseSession.Execute((connection, transaction) =>
        {
            // Delete and insert share one callback and transaction. Dapper runs the insert once
            // per element of templateNumbersToSave.
            connection.Execute("DELETE FROM HtmlTemplate", transaction: transaction);
            connection.Execute(@"INSERT INTO HtmlTemplate (Name, Count, AutoTemplateName, TemplateNumber)
                                    VALUES (@Name, @Count, @AutoTemplateName, @TemplateNumber)", templateNumbersToSave, transaction);
        });

        databaseSession.Execute((connection, transaction) =>
        {
            // Index on HtmlTemplate.TemplateNumber supports the join and NOT EXISTS lookups in the
            // two updates that follow.
            connection.Execute(@"
                    CREATE INDEX IF NOT EXISTS idx_htmltemplate_templatenumber
                    ON HtmlTemplate(TemplateNumber)", transaction: transaction);
        });

        databaseSession.Execute((connection, transaction) =>
        {
            // Copies the display name onto every URL whose TemplateNumber matches a kept row.
            // Unmatched URLs are left untouched here and are handled by the next update.
            connection.Execute("""
                               UPDATE UrlResource
                               SET TemplateName = ht.Name
                               FROM HtmlTemplate ht
                               WHERE UrlResource.TemplateNumber = ht.TemplateNumber
                                 AND UrlResource.TemplateNumber IS NOT NULL
                                 AND UrlResource.TemplateNumber <> -999999998
                               """, transaction: transaction);
        });

        // URLs whose originally classified template got capped out of HtmlTemplate (outside
        // the top-50 buckets) would otherwise end up pointing at a missing row.
        databaseSession.Execute((connection, transaction) =>
        {
            // Setting TemplateNumber to NULL also removes these rows from the partial indexes and
            // from SelectSql on any later run. Rows carrying the -999999998 marker keep their
            // values.
            connection.Execute("""
                                UPDATE UrlResource
                                SET TemplateName = 'No Common Template',
                                    TemplateNumber = NULL
                                WHERE TemplateNumber IS NOT NULL
                                  AND TemplateNumber <> -999999998
                                  AND NOT EXISTS (
                                      SELECT 1 FROM HtmlTemplate ht
                                      WHERE ht.TemplateNumber = UrlResource.TemplateNumber
                                  )
                                """, transaction: transaction);
        });

        // create more indexes to speed up queries
        CreateIndex(databaseSession,
            @"CREATE INDEX IF NOT EXISTS index_UrlResource_UrlType_CrawlStatus_ContentType_TemplateNumber on UrlResource (UrlType, CrawlStatus, ContentType, TemplateNumber) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND TemplateNumber IS NOT NULL");
        CreateIndex(databaseSession,
            @"CREATE INDEX IF NOT EXISTS index_UrlResource_HtmlTemplateIndexableStatus on UrlResource     (UrlType, ContentType, IndexableStatus, UrlSource, TemplateNumber) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND TemplateNumber IS NOT NULL");
        CreateIndex(databaseSession,
            @"CREATE INDEX IF NOT EXISTS index_UrlResource_HtmlTemplateCanonicalStatus on UrlResource     (UrlType, ContentType, CanonicalStatus, TemplateNumber) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND TemplateNumber IS NOT NULL");
        CreateIndex(databaseSession,
            @"CREATE INDEX IF NOT EXISTS index_UrlResource_HtmlTemplateDuplicateContent on UrlResource     (UrlType, ContentType, IndexableStatus, IsPartOfPaginationSeries, TemplateNumber) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND TemplateNumber IS NOT NULL");
        CreateIndex(databaseSession,
            @"CREATE INDEX IF NOT EXISTS index_UrlResource_HtmlTemplateWordCount on UrlResource     (UrlType, CrawlStatus, ContentType, WordCount, TemplateNumber) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND TemplateNumber IS NOT NULL");
        CreateIndex(databaseSession,
            @"CREATE INDEX IF NOT EXISTS index_UrlResource_HtmlTemplateCrawlStatus on UrlResource     (UrlType, CrawlStatus, ContentType, TemplateNumber) WHERE UrlType = 0 AND ContentType = 1 AND CrawlStatus = 1 AND TemplateNumber IS NOT NULL");

        // Called only after every index above has been created.
        AnalyzeDatabase(databaseSession);
    }

    /// <summary>
    /// Captures the token between "EXISTS" and "on"; for example "IF NOT EXISTS idx_a on T" yields
    /// "idx_a". IgnoreCase lets it match both "on" and "ON".
    /// </summary>
    private static readonly Regex IndexNameRegex =
        new("EXISTS\\s+(\\S+)\\s+on",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private void CreateIndex(IDatabaseSession databaseSession, string indexSql)
    {
        var match = IndexNameRegex.Match(indexSql);
        // A failed match affects only the logged name; the SQL still runs.
        var indexName = match.Success ? match.Groups[1].Value : "unknown";

        // The timing brackets only ExecuteIndex, so the logged milliseconds cover the index build
        // alone.
        var stopwatch = ValueStopwatch.StartNew();
        _logger.Information("Creating index {IndexName}", indexName);
        ExecuteIndex(databaseSession, indexSql);
        _logger.Information("Finished creating index {IndexName} in {ElapsedMs}ms", indexName,
            (long)stopwatch.GetElapsedTime().TotalMilliseconds);
    }
}
