/*
 * Exercises the Looker Studio connector from request binding through the schema to the data
 * queries. The data tests migrate a Main database into a temporary directory and seed one or two
 * audits with crawls of status 10. They run FetchAuditDataQuery straight on the connection with a
 * null transaction and compare the row values as strings.
 */
using System.Globalization;
using System.Text.Json;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.DataStudio;
using Dalrotix.Core.Google.DataStudio.Data;
using Dalrotix.Core.Google.DataStudio.Models.Requests;
using Dalrotix.Core.Google.DataStudio.Queries;
using Dalrotix.Core.Google.DataStudio.Schemas;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.Google;

/// <summary>
/// The Looker Studio connector's endpoints: the request as the controller binds it, the audit
/// schema, and the zero-filled rows sent when a request cannot be answered.
/// </summary>
public sealed class LookerStudioTests
{
    [Fact]
    public void Audit_report_type_bound_from_json_gives_the_audit_schema()
    {
        // projectIds arrives as a string inside configParams, and reportType "audit" binds to
        // ReportType.Audit.
        var request = JsonSerializer.Deserialize<DataRequest>("""{"configParams":{"reportType":"audit","projectIds":"1"}}""")!;

        Assert.Equal(ReportType.Audit, request.GetReportType());
    }

    [Fact]
    public void Audit_schema_field_names_are_unique()
    {
        var names = new AuditDataSchemaBuilder().Schema.Select(f => f.Name).ToList();

        // Compares names ordinally, so only names that match exactly, case included, count as
        // duplicates.
        Assert.Equal(names.Count, names.Distinct(StringComparer.Ordinal).Count());
    }

    [Fact]
    public void Default_response_has_a_zero_row_for_every_field_including_reference_typed_ones()
    {
        // No config params: the request cannot be answered, so the zero-filled default is sent.
        var request = new DataRequest { ConfigParams = new(), Fields = [new Field { Name = "CLS" }, new Field { Name = "CrawledUrls" }] };

        var response = new LookerStudioDataFetcher(Logger.None, null!).FetchData(request);

        // Each requested field yields one row holding a single value, and that value is the text
        // "0" whatever the field's type.
        Assert.Equal(["0", "0"], response.Rows.Select(r => r.Values.Single()));
    }

    [Fact]
    public void Audit_rows_answer_a_filtered_request_unfiltered_and_leave_the_filtering_to_looker_studio()
    {
        var directory = Directory.CreateTempSubdirectory("dalrotix-looker-").FullName;
        try
        {
            // Pooling is off so that the finally block can delete the file.
            var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "main.db"), Pooling = false }.ToString();
            DatabaseMigrator.Updates(connectionString, ["Main"], typeof(DatabaseMigrator).Assembly);
            using var connection = new SqliteConnection(connectionString);
            connection.Execute("INSERT INTO WebsiteAudit (Id, Uuid, Name) VALUES (1, 'a', 'Site')");
            // Both crawls belong to audit 1 and finish inside the requested date range.
            connection.Execute("INSERT INTO WebsiteAuditCrawl (Id, Uuid, WebsiteAuditId, Url, Status, Finished) VALUES (1, 'b', 1, 'https://a.test/', 10, '2024-01-10'), (2, 'c', 1, 'https://b.test/', 10, '2024-01-11')");
            var request = new DataRequest
            {
                ConfigParams = new() { ["projectIds"] = "1" }, DateRange = new DateRange { StartDate = "2024-01-01", EndDate = "2024-02-01" }, Fields = [new Field { Name = "URL" }],
                DimensionsFilters = [[new DimensionsFilter { FieldName = "URL", Values = ["https://a.test/"], FilterType = DimensionFilterType.INCLUDE, FilterOperator = FilterOperators.EQUALS }]],
            };

            var response = new FetchAuditDataQuery(request).Execute(connection, null!);

            Assert.Equal(2, response.Rows.Count);
            Assert.False(response.FiltersApplied);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void Audit_rows_take_a_crawl_finished_during_the_end_day_and_date_it_in_the_gregorian_calendar()
    {
        var directory = Directory.CreateTempSubdirectory("dalrotix-looker-").FullName;
        // The current culture is saved so that the finally block can restore it for later code on
        // this thread.
        var culture = CultureInfo.CurrentCulture;
        try
        {
            var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "main.db"), Pooling = false }.ToString();
            DatabaseMigrator.Updates(connectionString, ["Main"], typeof(DatabaseMigrator).Assembly);
            using var connection = new SqliteConnection(connectionString);
            connection.Execute("INSERT INTO WebsiteAudit (Id, Uuid, Name) VALUES (1, 'a', 'Site')");
            // The crawl finishes at 15:30 on the range's end date, 2024-01-31, so it is in range
            // only if the whole end day counts.
            connection.Execute("INSERT INTO WebsiteAuditCrawl (Id, Uuid, WebsiteAuditId, Url, Status, Finished) VALUES (1, 'b', 1, 'https://a.test/', 10, @Finished)", new { Finished = new DateTime(2024, 1, 31, 15, 30, 0) });
            var request = new DataRequest
            {
                ConfigParams = new() { ["projectIds"] = "1" }, DateRange = new DateRange { StartDate = "2024-01-01", EndDate = "2024-01-31" }, Fields = [new Field { Name = "DATE" }],
            };
            // th-TH formats dates in the Thai Buddhist calendar, where 2024 is 2567; the culture
            // is switched only after the seed rows are written.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");

            var response = new FetchAuditDataQuery(request).Execute(connection, null!);

            // The date must still read 2024-01-31 in yyyy-MM-dd form under the Thai culture.
            Assert.Equal(["2024-01-31"], response.Rows.Select(r => r.Values.Single()));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            SqliteConnection.ClearAllPools();
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void Audit_rows_of_several_projects_each_show_their_own_project_even_when_the_first_id_has_none()
    {
        var directory = Directory.CreateTempSubdirectory("dalrotix-looker-").FullName;
        try
        {
            var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "main.db"), Pooling = false }.ToString();
            DatabaseMigrator.Updates(connectionString, ["Main"], typeof(DatabaseMigrator).Assembly);
            using var connection = new SqliteConnection(connectionString);
            connection.Execute("INSERT INTO WebsiteAudit (Id, Uuid, Name) VALUES (1, 'a', 'One'), (2, 'b', 'Two')");
            connection.Execute("INSERT INTO WebsiteAuditCrawl (Id, Uuid, WebsiteAuditId, Url, Status, Finished) VALUES (1, 'c', 1, 'https://a.test/', 10, '2024-01-10'), (2, 'd', 2, 'https://b.test/', 10, '2024-01-11')");
            // Both requests ask for the URL and PROJECT fields and differ only in projectIds.
            DataRequest Request(string projectIds) => new()
            {
                ConfigParams = new() { ["projectIds"] = projectIds }, DateRange = new DateRange { StartDate = "2024-01-01", EndDate = "2024-02-01" },
                Fields = [new Field { Name = "URL" }, new Field { Name = "PROJECT" }],
            };

            var both = new FetchAuditDataQuery(Request("1,2")).Execute(connection, null!);
            // Id 9 has no project; the crawls of project 2 are still answered.
            var firstMissing = new FetchAuditDataQuery(Request("9,2")).Execute(connection, null!);

            // Each crawl comes back with its own audit's name; the row order is not fixed, so the
            // values are sorted before comparing.
            Assert.Equal(["https://a.test/ One", "https://b.test/ Two"], both.Rows.Select(r => string.Join(' ', r.Values)).Order(StringComparer.Ordinal));
            // Project 9 does not exist, so only crawl 2 comes back, named Two rather than blank or
            // taken from the first id.
            Assert.Equal(["https://b.test/ Two"], firstMissing.Rows.Select(r => string.Join(' ', r.Values)));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(directory, true);
        }
    }
}
