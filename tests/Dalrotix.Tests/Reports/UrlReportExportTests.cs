/*
 * Each test builds a real audit database. Crawl migrates an SQLite file in a temp directory with
 * the WebsiteAuditor migrations, inserts three URL rows for crawl 1, opens a
 * ProcessDatabaseSession on it, and returns a crawl pointing at that file and folder. The exporter
 * under test writes its file, and the test opens it with ClosedXML or CsvHelper to check the rows.
 * Dispose releases the session, then removes the directory.
 */
using System.Globalization;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using Dalrotix.Core;
using Dalrotix.Core.Data;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Reporting;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dalrotix.Tests.Reports;

/// <summary>
/// The URL report exports as the exports controller runs them: an audit database migrated as the
/// crawl's own, URL rows written in it, the xlsx (Exporter, ClosedXML) and the csv (UrlExport) written
/// and opened back.
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public sealed class UrlReportExportTests : IDisposable
{
    /// <summary>
    /// xUnit creates one class instance per test, so every test gets its own directory and
    /// database.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-export-").FullName;

    public UrlReportExportTests()
    {
        // Sets up the static service provider in the constructor, so it is ready before any
        // exporter runs.
        TestServices.InitStaticProvider();
    }

    /// <summary>
    /// Held in a field so Dispose can close it before deleting the directory that holds its
    /// database file.
    /// </summary>
    private ProcessDatabaseSession? _session;

    public void Dispose()
    {
        _session?.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    private WebsiteAuditCrawl Crawl()
    {
        var path = Path.Combine(_directory, "audit.db");
        // Pooling off so that disposing the connection closes the file, rather than leaving it
        // open in the pool.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        // Migration runs first so the UrlResource table exists before the inserts.
        DatabaseMigrator.Updates(connectionString, ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        foreach (var (url, type, depth) in new[] { ("https://a.test/", UrlType.Internal, 0), ("https://a.test/b,c", UrlType.Internal, 1), ("https://out.test/", UrlType.External, 1) })
        {
            connection.Execute("INSERT INTO UrlResource (WebsiteAuditCrawlId, Url, UrlHash, UrlType, Depth) VALUES (1, @url, @hash, @type, @depth)",
                new { url, hash = url.GetHashCode(), type = (int)type, depth });
        }

        _session = new ProcessDatabaseSession(path, Logger.None);
        return new WebsiteAuditCrawl
        {
            Id = 1, Url = "https://a.test/", DatabasePath = path, DataDirectoryPath = _directory, Settings = new WebsiteAuditCrawlSettings()
        };
    }

    [Fact]
    public void Xlsx_explorer_export_holds_the_internal_rows_of_the_query()
    {
        var crawl = Crawl();

        var path = new Exporter<UrlResource>(Logger.None, crawl, _session!)
            .GenerateSqlExport("SELECT Url, Depth FROM UrlResource ORDER BY Url", ReportQueryType.Internal);

        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet("URLs");
        // rows[0] is the header row, so three rows means the header plus the two internal URLs,
        // ordered by the query's ORDER BY.
        var rows = sheet.RangeUsed()!.RowsUsed().Select(r => r.Cells().Select(c => c.GetString()).ToArray()).ToList();
        Assert.Equal(["https://a.test/", "0"], rows[1]);
        Assert.Equal(["https://a.test/b,c", "1"], rows[2]);
        Assert.Equal(3, rows.Count);
    }

    [Fact]
    public void Csv_url_export_lists_internal_urls_each_value_under_its_header()
    {
        var crawl = Crawl();

        var path = new UrlExport(ReportQueryType.Internal, crawl, _session!).Export();

        // The reader parses the quoted comma back into one field, which is what the assertion
        // below relies on.
        using var reader = new CsvReader(new StreamReader(path), new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = true });
        reader.Read();
        reader.ReadHeader();
        var rows = new List<(string Url, string Depth)>();
        while (reader.Read())
        {
            // Fields are fetched by header name, so the check does not depend on column order.
            rows.Add((reader.GetField("URL")!, reader.GetField("Crawl Depth")!));
        }

        // Each value sits under its own header; the external URL is not in the internal report.
        Assert.Equal([("https://a.test/", "0"), ("https://a.test/b,c", "1")], rows.OrderBy(r => r.Url, StringComparer.Ordinal));
    }
}
