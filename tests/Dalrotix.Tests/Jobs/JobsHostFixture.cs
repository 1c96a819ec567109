using System.IO.Compression;
using System.Text.Json;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Json;
using Dalrotix.Tests.Start;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.Jobs;

/// <summary>
/// One signed-in desktop host for the jobs tests, with three .sbp audit packages and one .sbs settings export uploaded through
/// WebsiteAuditor/UploadAuditImportFile as soon as it serves (the importer waits about 30 s before it runs).
/// </summary>
public sealed class JobsHostFixture : IAsyncLifetime
{
    public const string ImportedUrl = "http://127.0.0.1:9/imported/";
    public const string DeletedUrl = "http://127.0.0.1:9/deleted/";
    public const string ConvertedUrl = "http://127.0.0.1:9/converted/";
    public const string SettingsUrl = "http://127.0.0.1:9/settings/";

    private readonly string _packages = Directory.CreateTempSubdirectory("dalrotix-sbp-").FullName;

    public DesktopHost Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Host = await DesktopHost.StartAsync();
        await Host.SignInAsync();
        // Imports that start within the same second share one temporary folder, so the second waits;
        // an upload replaces one of the same name uploaded that day, so each has its own name.
        await UploadAsync(DeletedUrl, "deleted.sbp");
        await Task.Delay(1500);
        await UploadAsync(ImportedUrl, "imported.sbp");
        await Task.Delay(1500);
        await UploadAsync(ConvertedUrl, "converted.sbp");
        await Task.Delay(1500);
        // A settings export (.sbs): the crawl settings of a project, from which a new project is made.
        await UploadAsync("project.sbs", System.Text.Encoding.UTF8.GetBytes($"{{\"Url\":\"{SettingsUrl}\"}}"));
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_packages, true);
    }

    /// <summary>An exported audit as the importer reads it: data.json (the crawl), data.sb (its database) and files/.</summary>
    public string WritePackage(string url, string fileName = "site.sbp")
    {
        var folder = Directory.CreateDirectory(Path.Combine(_packages, Guid.NewGuid().ToString("N"))).FullName;
        var crawl = new WebsiteAuditCrawl
        {
            Url = url,
            Status = WebsiteAuditorStatus.Finished,
            TimeStamp = DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Started = DateTime.UtcNow.AddMinutes(-5),
            Finished = DateTime.UtcNow,
            NumberOfAuditedUrls = 3,
        };
        crawl.Serialize();
        var database = Path.Combine(folder, "data.sb");
        using (var connection = new SqliteConnection($"Data Source={database};Pooling=false"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE Url(Id INTEGER PRIMARY KEY, WebsiteAuditCrawlId INTEGER, Address TEXT); INSERT INTO Url(WebsiteAuditCrawlId, Address) VALUES (77, $url);";
            command.Parameters.AddWithValue("$url", url);
            command.ExecuteNonQuery();
        }

        var package = Path.Combine(folder, fileName);
        using var zip = ZipFile.Open(package, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry("data.json").Open()))
        {
            writer.Write(JsonHelper.Serialize(crawl));
        }

        zip.CreateEntryFromFile(database, "data.sb");
        using (var writer = new StreamWriter(zip.CreateEntry("files/page.html").Open()))
        {
            writer.Write("<html></html>");
        }

        return package;
    }

    public async Task<HttpResponseMessage> UploadAsync(string url, string fileName = "site.sbp")
        => await UploadAsync(fileName, await File.ReadAllBytesAsync(WritePackage(url, fileName)));

    public Task<HttpResponseMessage> UploadAsync(string fileName, byte[] content)
        => Host.Http.PostAsync("WebsiteAuditor/UploadAuditImportFile", new MultipartFormDataContent { { new ByteArrayContent(content), "file", fileName } });

    /// <summary>The imported crawl of <paramref name="url"/> as GetImportedWebsiteAudits lists it, once the import has run.</summary>
    public async Task<JsonElement> ImportedCrawlAsync(string url)
    {
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (true)
        {
            using var list = JsonDocument.Parse(await Host.Http.GetStringAsync("WebsiteAuditor/GetImportedWebsiteAudits?page=1&pageSize=50"));
            foreach (var crawl in list.RootElement.EnumerateArray())
            {
                if (crawl.GetProperty("url").GetString() == url)
                {
                    return crawl.Clone();
                }
            }

            Assert.True(DateTime.UtcNow < deadline, $"{url} was not imported within 120 s");
            await Task.Delay(1000);
        }
    }
}
