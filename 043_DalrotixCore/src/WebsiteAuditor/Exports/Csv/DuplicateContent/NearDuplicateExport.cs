/*
 * Writes a CSV of near-duplicate URL pairs with similarity, duplicate count, depth and
 * indexability. Unlike the other duplicate exports, it runs raw SQL through the session with
 * Dapper. The SQL groups NearDuplicateContent by Hash, so one row per hash is returned, and reads
 * in pages of 10000 using LIMIT plus an appended OFFSET. A count query first picks between a
 * placeholder and the table. Writing stops on an empty page or when the row counter reaches
 * MaximumRowCount from the base class. Export returns null.
 */
using System.IO;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv.DuplicateContent;

public sealed class NearDuplicateExport : CsvExportBase, ICustomHintExporter
{
    public NearDuplicateExport(Hint hint, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(websiteAuditCrawl, databaseSession)
    { }

    public override string Export() { return null; }

    public override string ExportToString() => WriteToString(WriteData);

    public override StreamReader ExportToStream() => WriteToStream(WriteData);

    public void WriteData(TextWriter writer)
    {
        try
        {
            IncrementStep();

            SendMessage("Building Similar Content Export");

            AddUrlData(writer);
        }
        catch
        {
            throw;
        }
    }

    void AddUrlData(TextWriter writer)
    {
        var count = DatabaseSession.Query(new GetNearDuplicateCountQuery(WebsiteAuditCrawl.Id));

        // A zero count from the near-duplicate count query writes only the placeholder, with no
        // header.
        if (count == 0)
        {
            WriteString(writer, "No duplicate URLs available");
            return;
        }

        WriteString(writer, "URL");
        WriteString(writer, "Duplicate URL");
        WriteString(writer, "Similarity (%)");
        WriteString(writer, "Total Duplicates");

        WriteString(writer, "Depth");
        WriteString(writer, "Indexable");
        WriteString(writer, "Indexable Status");

        StartNewRow(writer);
        // This must equal the LIMIT 10000 in the SQL, since offsets are computed from it. Page 3
        // skips (3 - 1) * 10000 = 20000 rows.
        int pageSize = 10000;
        const string sql = @"SELECT MIN(ndc.UrlId), ndc.Similarity, ur1.Url as Url, ur2.Url as DuplicateUrl, ur1.NearDuplicateCount as DuplicateCount, ur1.Depth, ur1.Indexable, ur1.IndexableStatus
                FROM NearDuplicateContent ndc
                JOIN UrlResource ur1 ON ur1.Id = ndc.UrlId
                JOIN UrlResource ur2 ON ur2.Id = ndc.DuplicateUrlId
                GROUP BY ndc.Hash
                LIMIT 10000";

        var page = 1;
        var rowCount = 1;

        while (true)
        {
            // The lambda captures this per-pass copy, so its offset stays tied to this page even
            // though page is incremented later.
            var currentPage = page;

            var duplicateUrls = DatabaseSession.Query(
                (connection, transaction) =>
                {
                    string pageQuery = string.Empty;
                    // Page 1 sends the SQL unchanged. Later pages append OFFSET after the LIMIT
                    // clause, so page 2 ends with LIMIT 10000 OFFSET 10000.
                    if (currentPage > 1)
                    {
                        var offset = (currentPage - 1) * pageSize;
                        pageQuery = $" OFFSET {offset}";
                    }

                    // Dapper maps columns to DuplicateUrlItem by name, so the SQL aliases must
                    // keep matching the properties written below. The final true requests a
                    // buffered result, so the whole page is read into memory first.
                    return connection.Query<DuplicateUrlItem>(sql + pageQuery, null, transaction, true);
                });

            if (!duplicateUrls.HasItems())
            {
                break;
            }

            page++;

            foreach (var duplicate in duplicateUrls)
            {
                WriteValue(writer, duplicate.Url);
                WriteValue(writer, duplicate.DuplicateUrl);
                WriteValue(writer, duplicate.Similarity);
                WriteValue(writer, duplicate.DuplicateCount);
                WriteValue(writer, duplicate.Depth);
                WriteValue(writer, duplicate.Indexable);
                WriteValue(writer, duplicate.IndexableStatus);
                // rowCount starts at 1 and rises after each written row, so after 5 rows it is 6.
                rowCount++;

                StartNewRow(writer);

                // Reaching MaximumRowCount only ends this page here. The check after the loop then
                // ends paging as well.
                if (MaximumRowCount == rowCount)
                {
                    break;
                }
            }

            if (MaximumRowCount == rowCount)
            {
                break;
            }
        }
    }
}
