/*
 * Builds a migrated crawl database with a chosen number of pages, each holding one "teh" spelling
 * row, and runs HintExport and SpellingErrorsExport against it. A file export is made to fail by
 * creating a directory at the exact path the CSV would be written to, and must then throw. A
 * stream or string export is cancelled from its Update event and must then return null rather than
 * partial output. Dispose releases the session, evicts the session cache for the test directory
 * and clears pools, all before the directory is deleted.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.Reports;

/// <summary>
/// A CSV export that fails or is cancelled part way reports it, instead of handing back a
/// truncated export, or the path of a file it never wrote, as finished.
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public sealed class CsvExportFailureTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-csv-fail-").FullName;
    private ProcessDatabaseSession? _session;

    public void Dispose()
    {
        _session?.Dispose();
        // Runs before the pools are cleared and the folder is deleted, so nothing kept for this
        // directory is left behind when it goes.
        ProcessDatabaseSessionCache.EvictDirectory(_directory);
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    /// <summary>A migrated crawl database holding <paramref name="pages"/> pages, each with one misspelt word.</summary>
    private WebsiteAuditCrawl Crawl(int pages)
    {
        TestServices.InitStaticProvider();
        var path = Path.Combine(_directory, "audit.db");
        var connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        // The WebsiteAuditor migrations create the UrlResource and Spelling tables that the
        // exports read.
        DatabaseMigrator.Updates(connectionString, ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Execute("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < @pages) INSERT INTO UrlResource (UrlHash, Url) SELECT i, 'https://a.test/' || i FROM n", new { pages });
            // Adds one misspelling row for every page already inserted, so the spelling row count
            // equals the page count.
            connection.Execute("INSERT INTO Spelling (Word, UrlHash, Count, Location, Suggestions, LanguageCode) SELECT 'teh', UrlHash, 1, 0, 'the', 'en' FROM UrlResource");
        }

        _session = new ProcessDatabaseSession(path, Logger.None);
        // The crawl's database path and data directory both point into the test directory, as does
        // every export path generated from it.
        return new WebsiteAuditCrawl { Id = 1, Url = "https://a.test/", DatabasePath = path, DataDirectoryPath = _directory, Settings = new WebsiteAuditCrawlSettings() };
    }

    /// <summary>
    /// A hint with no predicates and a single Url column, so the hint export covers every page.
    /// </summary>
    private static Hint PagesHint() => new() { Id = "AllPages", Title = "All Pages", Section = "Content", Type = HintType.Hint, Predicates = [], Columns = ["Url"] };

    [Fact]
    public void Hint_export_to_a_file_throws_when_the_file_cannot_be_written()
    {
        var crawl = Crawl(1);
        var hint = PagesHint();
        // A folder stands where the CSV goes, so the first write fails.
        Directory.CreateDirectory(CsvExportBase.GenerateHintExportFilePath(crawl, hint));

        Assert.ThrowsAny<Exception>(() => new HintExport(crawl, _session!, hint).Export());
    }

    [Fact]
    public void Hint_export_to_a_stream_cancelled_part_way_gives_no_stream()
    {
        // With 1500 pages the export has many rows to write, so the Cancel issued from the first
        // Update arrives part way through.
        var crawl = Crawl(1500);
        var export = new HintExport(crawl, _session!, PagesHint());
        // The handler cancels on every Update. The first call is what stops the export.
        export.Update += _ => export.Cancel();

        // A cancelled export returns null instead of a stream over a truncated CSV.
        Assert.Null(export.ExportToStream());
    }

    [Fact]
    public void Spelling_errors_export_to_a_string_cancelled_part_way_gives_no_string()
    {
        var crawl = Crawl(3);
        var export = new SpellingErrorsExport(crawl, _session!);
        export.Update += _ => export.Cancel();

        Assert.Null(export.ExportToString());
    }

    [Fact]
    public void Spelling_errors_export_to_a_file_throws_when_the_file_cannot_be_written()
    {
        var crawl = Crawl(3);
        // As in the hint case, a directory at the report's export path makes the first file write
        // fail.
        Directory.CreateDirectory(CsvExportBase.GenerateReportExportFilePath(crawl, SpellingErrorsExport.ReportName));

        Assert.ThrowsAny<Exception>(() => new SpellingErrorsExport(crawl, _session!).Export());
    }
}
