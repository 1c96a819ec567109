// Stand-in for Google's servers, which cannot be reached here: the OAuth token endpoint (refresh_token grant), the
// Sheets v4 API (spreadsheets get / batchUpdate), the Drive v3 API (files list / create), the GA4 Data API (runReport)
// and the Search Console API (searchAnalytics/query). It listens on 127.0.0.1 only; point the program at it with the
// setting Dalrotix__Backend__GoogleApiBaseUrl = BaseAddress (every Google address keeps its path on that base).
// Only the refresh tokens it was given are honoured; every API call needs an access token it issued. Spreadsheets
// keep their sheets and rows (pasteData, deleteDimension and the sheet requests change them; formatting requests are
// accepted and change no values); GA4 and Search Console answer from the rows the stand-in was given.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dalrotix.Stubs.GoogleServer;

public sealed class GoogleServerStandIn : IAsyncDisposable
{
    private const string FolderType = "application/vnd.google-apps.folder";
    private const string SpreadsheetType = "application/vnd.google-apps.spreadsheet";

    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, bool> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, bool> _accessTokens = new();
    private readonly List<DriveFile> _files = [];
    private readonly Dictionary<string, List<SheetTab>> _spreadsheets = new();
    private readonly List<AnalyticsRow> _analytics = [];
    private readonly List<SearchRow> _search = [];
    private int _nextId;

    private GoogleServerStandIn(WebApplication app) => _app = app;

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>A refresh token the token endpoint accepts (as Google holds the grant of a linked account).</summary>
    public void AddRefreshToken(string refreshToken) => _refreshTokens[refreshToken] = true;

    /// <summary>One GA4 row: its dimension values (e.g. streamId, hostName, landingPagePlusQueryString, date as yyyy-MM-dd) and metric values.</summary>
    public void AddAnalyticsRow(string property, IDictionary<string, string> dimensions, IDictionary<string, double> metrics)
    {
        lock (_analytics) _analytics.Add(new AnalyticsRow(property, new(dimensions), new(metrics)));
    }

    /// <summary>One Search Console row of a site: its dimension values (page, query, date, device, country) and counts.</summary>
    public void AddSearchRow(string site, IDictionary<string, string> dimensions, long clicks, long impressions, double position)
    {
        lock (_search) _search.Add(new SearchRow(site, new(dimensions), clicks, impressions, position));
    }

    /// <summary>The Drive files (folders and spreadsheets) created so far, by name and parent.</summary>
    public IReadOnlyList<(string Id, string Name, string MimeType, string? Parent)> Files()
    {
        lock (_files) return _files.Select(f => (f.Id, f.Name, f.MimeType, f.Parents.FirstOrDefault())).ToList();
    }

    /// <summary>The rows of one sheet of a spreadsheet, as the grid holds them.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Rows(string spreadsheetId, string sheetTitle)
    {
        lock (_spreadsheets) return _spreadsheets[spreadsheetId].Single(s => s.Title == sheetTitle).Rows.Select(r => (IReadOnlyList<string>)r.ToList()).ToList();
    }

    public static async Task<GoogleServerStandIn> StartAsync(int port = 0, CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var server = new GoogleServerStandIn(app);

        app.MapPost("/token", server.Token);
        app.MapPost("/revoke", (HttpRequest request) => server._refreshTokens.TryRemove(request.Query["token"].ToString(), out _) ? Results.Ok() : Error(400, "invalid_token"));
        app.MapGet("/drive/v3/files", (HttpRequest request) => server.Authorised(request, () => server.ListFiles(request.Query["q"].ToString(), request.Query["pageSize"].ToString())));
        app.MapPost("/drive/v3/files", async (HttpRequest request) => server.Authorised(request, server.CreateFile(await Body(request))));
        app.MapGet("/v4/spreadsheets/{id}", (string id, HttpRequest request) => server.Authorised(request, () => server.GetSpreadsheet(id)));
        app.MapPost("/v4/spreadsheets/{call}", async (string call, HttpRequest request) =>
            call.EndsWith(":batchUpdate", StringComparison.Ordinal)
                ? server.Authorised(request, server.BatchUpdate(call[..^":batchUpdate".Length], await Body(request)))
                : Results.NotFound());
        app.MapPost("/v1beta/properties/{call}", async (string call, HttpRequest request) =>
            call.EndsWith(":runReport", StringComparison.Ordinal)
                ? server.Authorised(request, server.RunReport("properties/" + call[..^":runReport".Length], await Body(request)))
                : Results.NotFound());
        app.MapPost("/webmasters/v3/sites/{site}/searchAnalytics/query", async (string site, HttpRequest request) =>
            server.Authorised(request, server.SearchQuery(WebUtility.UrlDecode(site), await Body(request))));

        await app.StartAsync(cancellationToken).ConfigureAwait(false);
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseAddress = new Uri(address.TrimEnd('/') + "/");
        return server;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync().ConfigureAwait(false);

    /// <summary>
    /// client_id and client_secret are never read, so any caller gets an access token for a known
    /// refresh token; Google's endpoint also authenticates the client.
    /// </summary>
    private async Task<IResult> Token(HttpRequest request)
    {
        var form = await request.ReadFormAsync().ConfigureAwait(false);
        if (form["grant_type"] != "refresh_token")
        {
            return Error(400, "unsupported_grant_type");
        }

        if (!_refreshTokens.ContainsKey(form["refresh_token"].ToString()))
        {
            return Results.Json(new { error = "invalid_grant", error_description = "Token has been expired or revoked." }, statusCode: 400);
        }

        // The token stays valid until the server stops, whatever expires_in says; Google's access
        // tokens lapse after about that many seconds.
        var accessToken = Guid.NewGuid().ToString("N");
        _accessTokens[accessToken] = true;
        return Results.Json(new { access_token = accessToken, expires_in = 3599, token_type = "Bearer" });
    }

    private IResult Authorised(HttpRequest request, Func<IResult> answer)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && _accessTokens.ContainsKey(header["Bearer ".Length..])
            ? answer()
            : Error(401, "UNAUTHENTICATED");
    }

    private IResult Authorised(HttpRequest request, IResult answer) => Authorised(request, () => answer);

    private IResult ListFiles(string query, string pageSize)
    {
        // The Drive query: clauses joined by "and": mimeType = '..', name = '..', trashed = false, '..' in parents.
        var clauses = query.Split(" and ", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        lock (_files)
        {
            IEnumerable<DriveFile> files = _files;
            foreach (var clause in clauses)
            {
                if (clause.EndsWith(" in parents", StringComparison.Ordinal))
                {
                    var parent = Unquote(clause[..^" in parents".Length]);
                    files = files.Where(f => f.Parents.Contains(parent));
                }
                else if (clause == "trashed = false")
                {
                    files = files.Where(f => !f.Trashed);
                }
                else if (clause.StartsWith("mimeType = ", StringComparison.Ordinal))
                {
                    var type = Unquote(clause["mimeType = ".Length..]);
                    files = files.Where(f => f.MimeType == type);
                }
                else if (clause.StartsWith("name = ", StringComparison.Ordinal))
                {
                    var name = Unquote(clause["name = ".Length..]);
                    files = files.Where(f => f.Name == name);
                }
                else
                {
                    return Error(400, "Invalid Value");
                }
            }

            var list = files.OrderBy(f => f.Created).ToList();
            // Without pageSize every match comes back, and nextPageToken is never sent; Drive
            // returns at most 100 files by default and pages the rest.
            if (int.TryParse(pageSize, CultureInfo.InvariantCulture, out var size))
            {
                list = list.Take(size).ToList();
            }

            // The fields parameter is ignored, and each file carries all its properties; Drive v3
            // returns only a default subset of file fields unless fields names more.
            return Results.Json(new { files = list.Select(Describe) });
        }
    }

    private IResult CreateFile(JsonNode body)
    {
        // A file created without parents gets an empty parent list; Drive puts such a file in the
        // user's My Drive root and lists that root as its parent.
        var file = new DriveFile(NewId(), (string)body["name"]!, (string)body["mimeType"]!,
            body["parents"]?.AsArray().Select(p => (string)p!).ToList() ?? [], DateTimeOffset.UtcNow);
        lock (_files) _files.Add(file);
        if (file.MimeType == SpreadsheetType)
        {
            // A new spreadsheet starts with one empty sheet, as Google makes it.
            lock (_spreadsheets) _spreadsheets[file.Id] = [new SheetTab(0, "Sheet1", 1000, 26)];
        }

        return Results.Json(Describe(file));
    }

    private IResult GetSpreadsheet(string id)
    {
        lock (_spreadsheets)
        {
            if (!_spreadsheets.TryGetValue(id, out var sheets))
            {
                return Error(404, "Requested entity was not found.");
            }

            var title = _files.FirstOrDefault(f => f.Id == id)?.Name;
            return Results.Json(new { spreadsheetId = id, properties = new { title }, sheets = sheets.Select(s => new { properties = s.Properties() }) });
        }
    }

    private IResult BatchUpdate(string id, JsonNode body)
    {
        lock (_spreadsheets)
        {
            if (!_spreadsheets.TryGetValue(id, out var sheets))
            {
                return Error(404, "Requested entity was not found.");
            }

            // A failing request returns its error at once, and the changes of earlier requests in
            // the batch stay applied; Sheets validates a batch first and applies all of it or
            // none.
            var replies = new JsonArray();
            foreach (var request in body["requests"]?.AsArray() ?? [])
            {
                var reply = new JsonObject();
                if (request!["addSheet"] is { } add)
                {
                    var properties = add["properties"]!;
                    var sheet = new SheetTab(properties["sheetId"]?.GetValue<int>() ?? sheets.Select(s => s.Id).DefaultIfEmpty(0).Max() + 1,
                        (string)properties["title"]!, properties["gridProperties"]?["rowCount"]?.GetValue<int>() ?? 1000, properties["gridProperties"]?["columnCount"]?.GetValue<int>() ?? 26);
                    if (sheets.Any(s => s.Title == sheet.Title))
                    {
                        return Error(400, $"A sheet with the name \"{sheet.Title}\" already exists.");
                    }

                    sheets.Add(sheet);
                    reply["addSheet"] = JsonSerializer.SerializeToNode(new { properties = sheet.Properties() });
                }
                else if (request["deleteSheet"] is { } delete)
                {
                    // A sheetId that matches no sheet is ignored, and the last sheet can be
                    // removed; Sheets rejects both with an error.
                    sheets.RemoveAll(s => s.Id == delete["sheetId"]!.GetValue<int>());
                }
                else if (request["updateSheetProperties"] is { } update)
                {
                    var properties = update["properties"]!;
                    var sheet = sheets.Single(s => s.Id == (properties["sheetId"]?.GetValue<int>() ?? 0));
                    var fields = ((string?)update["fields"] ?? "*").Split(',', StringSplitOptions.TrimEntries);
                    if (fields.Contains("title") || fields.Contains("*"))
                    {
                        sheet.Title = (string?)properties["title"] ?? sheet.Title;
                    }
                }
                else if (request["updateSpreadsheetProperties"] is { } spreadsheet && (string?)spreadsheet["properties"]?["title"] is { } title)
                {
                    lock (_files) _files.Single(f => f.Id == id).Name = title;
                }
                else if (request["deleteDimension"]?["range"] is { } range)
                {
                    var sheet = sheets.Single(s => s.Id == (range["sheetId"]?.GetValue<int>() ?? 0));
                    var rows = (string)range["dimension"]! == "ROWS";
                    var start = range["startIndex"]?.GetValue<int>() ?? 0;
                    // The range is not checked against the grid, and every row may be deleted;
                    // Sheets rejects a range outside the grid and the removal of all rows.
                    var end = range["endIndex"]?.GetValue<int>() ?? (rows ? sheet.RowCount : sheet.ColumnCount);
                    if (rows)
                    {
                        sheet.Rows.RemoveRange(Math.Min(start, sheet.Rows.Count), Math.Max(0, Math.Min(end, sheet.Rows.Count) - start));
                        sheet.RowCount -= end - start;
                    }
                    else
                    {
                        sheet.Rows.ForEach(r => r.RemoveRange(Math.Min(start, r.Count), Math.Max(0, Math.Min(end, r.Count) - start)));
                        sheet.ColumnCount -= end - start;
                    }
                }
                else if (request["appendDimension"] is { } append)
                {
                    var sheet = sheets.Single(s => s.Id == (append["sheetId"]?.GetValue<int>() ?? 0));
                    if ((string)append["dimension"]! == "ROWS") sheet.RowCount += append["length"]!.GetValue<int>();
                    else sheet.ColumnCount += append["length"]!.GetValue<int>();
                }
                else if (request["pasteData"] is { } paste)
                {
                    var coordinate = paste["coordinate"]!;
                    var sheet = sheets.Single(s => s.Id == (coordinate["sheetId"]?.GetValue<int>() ?? 0));
                    var error = sheet.Paste(coordinate["rowIndex"]?.GetValue<int>() ?? 0, coordinate["columnIndex"]?.GetValue<int>() ?? 0,
                        (string)paste["data"]!, (string?)paste["delimiter"] ?? ",");
                    if (error != null)
                    {
                        return Error(400, error);
                    }
                }

                // repeatCell, addBanding and updateBorders only format cells: accepted, no value changes.
                replies.Add(reply);
            }

            return Results.Json(new { spreadsheetId = id, replies });
        }
    }

    private IResult RunReport(string property, JsonNode body)
    {
        var dimensions = body["dimensions"]?.AsArray().Select(d => (string)d!["name"]!).ToList() ?? [];
        var metrics = body["metrics"]?.AsArray().Select(m => (string)m!["name"]!).ToList() ?? [];
        var range = body["dateRanges"]?.AsArray().FirstOrDefault();
        List<AnalyticsRow> rows;
        lock (_analytics)
        {
            // Dates are compared as text with startDate and endDate, so only yyyy-MM-dd dates line
            // up; GA4 reports its date dimension as YYYYMMDD and resolves relative dates such as
            // today or 7daysAgo, which are not resolved here. Only the first date range is used.
            rows = _analytics.Where(r => r.Property == property && Matches(body["dimensionFilter"], r.Dimensions)
                && (range is null || !r.Dimensions.TryGetValue("date", out var date)
                    || (string.CompareOrdinal(date, (string)range["startDate"]!) >= 0 && string.CompareOrdinal(date, (string)range["endDate"]!) <= 0))).ToList();
        }

        // Rows with the same values of the requested dimensions are summed (rates and averages are weighted by sessions).
        var grouped = rows.GroupBy(r => string.Join("\u0001", dimensions.Select(d => r.Dimensions.GetValueOrDefault(d, "(not set)"))))
            .Select(g => (Dimensions: dimensions.Select(d => g.First().Dimensions.GetValueOrDefault(d, "(not set)")).ToList(),
                Metrics: metrics.Select(m => Aggregate(m, g.ToList())).ToList()))
            .ToList();
        var order = body["orderBys"] is JsonArray array ? array.FirstOrDefault() : body["orderBys"];
        if ((string?)order?["metric"]?["metricName"] is { } orderMetric && metrics.IndexOf(orderMetric) is var index and >= 0)
        {
            grouped = (order!["desc"]?.GetValue<bool>() == true
                ? grouped.OrderByDescending(g => g.Metrics[index])
                : grouped.OrderBy(g => g.Metrics[index])).ToList();
        }

        var offset = int.Parse((string?)body["offset"] ?? "0", CultureInfo.InvariantCulture);
        var limit = int.Parse((string?)body["limit"] ?? "10000", CultureInfo.InvariantCulture);
        var page = grouped.Skip(offset).Take(limit).Select(g => new
        {
            dimensionValues = g.Dimensions.Select(v => new { value = v }),
            metricValues = g.Metrics.Select(v => new { value = v.ToString(CultureInfo.InvariantCulture) }),
        });
        return Results.Json(new
        {
            dimensionHeaders = dimensions.Select(name => new { name }),
            metricHeaders = metrics.Select(name => new { name }),
            rows = page,
            rowCount = grouped.Count,
            kind = "analyticsData#runReport",
        });
    }

    private static double Aggregate(string metric, List<AnalyticsRow> rows)
    {
        if (metric.EndsWith("Rate", StringComparison.Ordinal) || metric.StartsWith("average", StringComparison.Ordinal))
        {
            var sessions = rows.Sum(r => r.Metrics.GetValueOrDefault("sessions", 1));
            return sessions == 0 ? 0 : rows.Sum(r => r.Metrics.GetValueOrDefault(metric) * r.Metrics.GetValueOrDefault("sessions", 1)) / sessions;
        }

        return rows.Sum(r => r.Metrics.GetValueOrDefault(metric));
    }

    /// <summary>A GA4 FilterExpression: andGroup, orGroup, notExpression, or a filter (stringFilter exact/begins/ends/contains, inListFilter).</summary>
    private static bool Matches(JsonNode? expression, Dictionary<string, string> dimensions)
    {
        if (expression is null) return true;
        if (expression["andGroup"] is { } and) return and["expressions"]!.AsArray().All(e => Matches(e, dimensions));
        if (expression["orGroup"] is { } or) return or["expressions"]!.AsArray().Any(e => Matches(e, dimensions));
        if (expression["notExpression"] is { } not) return !Matches(not, dimensions);
        var filter = expression["filter"]!;
        var value = dimensions.GetValueOrDefault((string)filter["fieldName"]!, "");
        if (filter["inListFilter"] is { } inList) return inList["values"]!.AsArray().Any(v => (string)v! == value);
        var stringFilter = filter["stringFilter"]!;
        var wanted = (string)stringFilter["value"]!;
        var comparison = stringFilter["caseSensitive"]?.GetValue<bool>() == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // FULL_REGEXP and PARTIAL_REGEXP fall through to an exact comparison here; GA4 matches
        // them as regular expressions.
        return stringFilter["matchType"]?.ToString() switch
        {
            "BEGINS_WITH" or "2" => value.StartsWith(wanted, comparison),
            "ENDS_WITH" or "3" => value.EndsWith(wanted, comparison),
            "CONTAINS" or "4" => value.Contains(wanted, comparison),
            _ => string.Equals(value, wanted, comparison),
        };
    }

    private IResult SearchQuery(string site, JsonNode body)
    {
        var dimensions = body["dimensions"]?.AsArray().Select(d => (string)d!).ToList() ?? [];
        var start = (string?)body["startDate"] ?? "";
        var end = (string?)body["endDate"] ?? "9999";
        List<SearchRow> rows;
        lock (_search)
        {
            // dimensionFilterGroups, type and aggregationType are not read, so every row of the
            // site in the date range counts; Search Console filters by them and requires startDate
            // and endDate, which default here to an open range.
            rows = _search.Where(r => r.Site == site && (!r.Dimensions.TryGetValue("date", out var date)
                || (string.CompareOrdinal(date, start) >= 0 && string.CompareOrdinal(date, end) <= 0))).ToList();
        }

        var grouped = rows.GroupBy(r => string.Join("\u0001", dimensions.Select(d => r.Dimensions.GetValueOrDefault(d, ""))))
            .Select(g => new
            {
                keys = dimensions.Select(d => g.First().Dimensions.GetValueOrDefault(d, "")).ToList(),
                clicks = g.Sum(r => r.Clicks),
                impressions = g.Sum(r => r.Impressions),
                ctr = g.Sum(r => r.Impressions) == 0 ? 0 : (double)g.Sum(r => r.Clicks) / g.Sum(r => r.Impressions),
                position = g.Sum(r => r.Impressions) == 0 ? 0 : g.Sum(r => r.Position * r.Impressions) / g.Sum(r => r.Impressions),
            })
            .OrderByDescending(r => r.clicks)
            .Skip(body["startRow"]?.GetValue<int>() ?? 0)
            .Take(body["rowLimit"]?.GetValue<int>() ?? 1000)
            .ToList();
        // responseAggregationType is always byPage here; Search Console answers byProperty unless
        // the query groups or filters by page or asks for byPage.
        return Results.Json(new { rows = grouped, responseAggregationType = "byPage" });
    }

    private string NewId() => "id" + Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture);

    private static object Describe(DriveFile f) => new { id = f.Id, name = f.Name, mimeType = f.MimeType, parents = f.Parents, trashed = f.Trashed, createdTime = f.Created };

    private static string Unquote(string value) => value.Trim().Trim('\'').Replace("\\'", "'", StringComparison.Ordinal).Replace("\\\\", "\\", StringComparison.Ordinal);

    /// <summary>The JSON body; Google's client libraries send it gzip-compressed.</summary>
    private static async Task<JsonNode> Body(HttpRequest request)
    {
        var body = request.Headers.ContentEncoding == "gzip" ? new System.IO.Compression.GZipStream(request.Body, System.IO.Compression.CompressionMode.Decompress) : request.Body;
        return (await JsonNode.ParseAsync(body).ConfigureAwait(false)) ?? new JsonObject();
    }

    /// <summary>
    /// The status field repeats the message; Google puts a canonical code name there, such as
    /// NOT_FOUND or INVALID_ARGUMENT.
    /// </summary>
    private static IResult Error(int status, string message) =>
        Results.Json(new { error = new { code = status, message, status = message } }, statusCode: status);

    private sealed record AnalyticsRow(string Property, Dictionary<string, string> Dimensions, Dictionary<string, double> Metrics);

    private sealed record SearchRow(string Site, Dictionary<string, string> Dimensions, long Clicks, long Impressions, double Position);

    private sealed class DriveFile(string id, string name, string mimeType, List<string> parents, DateTimeOffset created)
    {
        public string Id { get; } = id;
        public string Name { get; set; } = name;
        public string MimeType { get; } = mimeType;
        public List<string> Parents { get; } = parents;
        public bool Trashed { get; set; }
        public DateTimeOffset Created { get; } = created;
    }

    private sealed class SheetTab(int id, string title, int rowCount, int columnCount)
    {
        public int Id { get; } = id;
        public string Title { get; set; } = title;
        public int RowCount { get; set; } = rowCount;
        public int ColumnCount { get; set; } = columnCount;
        public List<List<string>> Rows { get; } = [];

        public object Properties() => new { sheetId = Id, title = Title, gridProperties = new { rowCount = RowCount, columnCount = ColumnCount } };

        /// <summary>Pastes delimited text at a cell; the grid grows to hold it.</summary>
        public string? Paste(int rowIndex, int columnIndex, string data, string delimiter)
        {
            var lines = ReadDelimited(data, delimiter[0]);
            RowCount = Math.Max(RowCount, rowIndex + lines.Count);
            ColumnCount = Math.Max(ColumnCount, columnIndex + lines.Select(l => l.Count).DefaultIfEmpty(0).Max());

            for (var i = 0; i < lines.Count; i++)
            {
                while (Rows.Count <= rowIndex + i) Rows.Add([]);
                var row = Rows[rowIndex + i];
                for (var j = 0; j < lines[i].Count; j++)
                {
                    while (row.Count <= columnIndex + j) row.Add("");
                    row[columnIndex + j] = lines[i][j];
                }
            }

            return null;
        }

        /// <summary>Delimited text with double-quoted fields ("" is a quote inside one).</summary>
        private static List<List<string>> ReadDelimited(string data, char delimiter)
        {
            var lines = new List<List<string>>();
            var fields = new List<string>();
            var field = new System.Text.StringBuilder();
            var quoted = false;
            for (var i = 0; i < data.Length; i++)
            {
                var c = data[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < data.Length && data[i + 1] == '"') { field.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else field.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == delimiter) { fields.Add(field.ToString()); field.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < data.Length && data[i + 1] == '\n') i++;
                    fields.Add(field.ToString()); field.Clear();
                    lines.Add(fields); fields = [];
                }
                else field.Append(c);
            }

            if (field.Length > 0 || fields.Count > 0)
            {
                fields.Add(field.ToString());
                lines.Add(fields);
            }

            return lines;
        }
    }
}
