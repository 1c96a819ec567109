using System.Text.Json;
using Dalrotix.Core.Google.DataStudio;
using Dalrotix.Core.Google.DataStudio.Data;
using Dalrotix.Core.Google.DataStudio.Models.Requests;
using Dalrotix.Core.Google.DataStudio.Schemas;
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
        var request = JsonSerializer.Deserialize<DataRequest>("""{"configParams":{"reportType":"audit","projectIds":"1"}}""")!;

        Assert.Equal(ReportType.Audit, request.GetReportType());
    }

    [Fact]
    public void Audit_schema_field_names_are_unique()
    {
        var names = new AuditDataSchemaBuilder().Schema.Select(f => f.Name).ToList();

        Assert.Equal(names.Count, names.Distinct(StringComparer.Ordinal).Count());
    }

    [Fact]
    public void Default_response_has_a_zero_row_for_every_field_including_reference_typed_ones()
    {
        // No config params: the request cannot be answered, so the zero-filled default is sent.
        var request = new DataRequest { ConfigParams = new(), Fields = [new Field { Name = "CLS" }, new Field { Name = "CrawledUrls" }] };

        var response = new LookerStudioDataFetcher(Logger.None, null!).FetchData(request);

        Assert.Equal(["0", "0"], response.Rows.Select(r => r.Values.Single()));
    }
}
