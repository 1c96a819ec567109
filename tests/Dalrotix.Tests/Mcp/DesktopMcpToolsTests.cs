using Dalrotix.Api.Abstractions.V1.Audits.Requests;
using Dalrotix.Api.Abstractions.V1.Hints.Requests;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;
using Dalrotix.Api.Auth;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Core;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.Hints;
using Dalrotix.Api.Core.Projects;
using Dalrotix.Core;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.MCP.Desktop.Extensions;
using Dalrotix.MCP.Tools;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using FluentValidation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;
using Logger = Serilog.Core.Logger;

namespace Dalrotix.Tests.Mcp;

/// <summary>
/// The desktop MCP server past the relay (the running program never gets there without a licence, see
/// McpBridgeHostTests): a tool call on the relay's public host with the loopback bearer's scopes is refused
/// by the desktop licence gate; behind it, the tool classes answer from a main database holding a project
/// and an audit written through the program's own commands.
/// </summary>
public sealed class DesktopMcpToolsTests : IDisposable
{
    // The scopes LoopbackBearerMinter asks for and DesktopMcpClientRegistrar grants.
    private static readonly string[] LoopbackScopes = ["audits:read", "projects:read", "audit-data:read", "schedules:read", "docs:read"];

    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-mcp-").FullName;
    private readonly MainDatabaseSession _session;

    private sealed class QuietLokiLogger : ILokiLogger
    {
        public void Write(Serilog.Events.LogEvent logEvent) { }
        public void UpdateConsoleLogEventLevel(Serilog.Events.LogEventLevel level) { }
        public void UpdateLokiLogEventLevel(Serilog.Events.LogEventLevel level) { }
        public void AddGlobalEnrichProperty(string name, object value) { }
        public void Flush() { }
    }

    public DesktopMcpToolsTests()
    {
        if (StaticServiceProvider.ServiceCollection.Provider is null)
        {
            StaticServiceProvider.Init(new ServiceCollection().AddSingleton<ILokiLogger, QuietLokiLogger>().BuildServiceProvider());
        }

        DatabaseMigrator.Updates($"Data Source={MainDatabaseSession.DatabaseFilePath(_directory)};Pooling=False", ["Main"], typeof(DatabaseMigrator).Assembly);
        _session = new MainDatabaseSession(Logger.None, _directory, new DesktopConnectionStringBuilder(Logger.None));
    }

    public void Dispose()
    {
        _session.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task A_tool_call_on_the_relay_host_is_refused_by_the_desktop_licence_gate()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSingleton<Serilog.ILogger>(Logger.None);
        builder.Services.AddSingleton<IMainDatabaseSession>(_session);
        builder.Services.AddDalrotixMcpDesktop();
        builder.Services.AddDalrotixApiAuth(new ConfigurationBuilder().Build());
        await using var app = builder.Build();
        // Stands where AuthenticationMiddleware puts the caller once OpenIddict has validated the
        // loopback bearer: the machine client with the scopes it was granted.
        app.Use(async (context, next) =>
        {
            var principal = new AuthPrincipal("machine-1", null, AuthCredentialKind.Bearer, null, AuthScopes.Expand(LoopbackScopes));
            context.Items[AuthContext.HttpContextItemKey] = context.RequestServices.GetRequiredService<IAuthContextFactory>().Create(principal);
            await next(context);
        });
        app.MapDalrotixMcpDesktop();
        await app.StartAsync();

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Host = "0123456789abcdef0123456789abcdef.mcp.dalrotix.com";
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(
            new HttpClientTransportOptions { Endpoint = new Uri(app.Urls.First() + "/mcp") }, http));

        var tools = (await client.ListToolsAsync()).Select(t => t.Name).ToList();
        Assert.Contains("project_list", tools);
        Assert.Contains("project_audit_list", tools);
        Assert.Contains("audit_hint_list", tools);

        var refused = await client.CallToolAsync("project_list");
        Assert.True(refused.IsError);
        Assert.Equal("The Dalrotix licence for this device is not currently active.", refused.Content.OfType<TextContentBlock>().Single().Text);
    }

    [Fact]
    public void Behind_the_checks_the_tools_answer_from_the_project_and_audit_the_program_wrote()
    {
        var project = new WebsiteAudit { Name = "Example shop", Url = "https://shop.example.test/", LatestStatus = WebsiteAuditorStatus.Queued, NumberOfCrawls = 1 };
        _session.ExecuteCommand(new InsertWebsiteAuditCommand(project));
        var audit = new WebsiteAuditCrawl { WebsiteAuditId = project.Id, Url = project.Url, Status = WebsiteAuditorStatus.Queued };
        _session.ExecuteCommand(new InsertWebsiteAuditCrawlCommand(audit));

        using var provider = new ServiceCollection()
            .AddSingleton<Serilog.ILogger>(Logger.None)
            .AddSingleton<IMainDatabaseSession>(_session)
            .AddDalrotixApiCore()
            .BuildServiceProvider();
        using var scope = provider.CreateScope();
        var services = scope.ServiceProvider;
        T Get<T>() where T : notnull => services.GetRequiredService<T>();

        var projects = ProjectsTools.ListProjects(Logger.None, Get<IValidator<ListProjectsRequest>>(), Get<IProjectService>(), search: "shop");
        var listed = Assert.Single(projects.Data);
        Assert.Equal((project.Uuid, "Example shop", 1), (listed.Id, listed.Name, projects.Pagination.TotalItems));

        var audits = AuditsTools.ListAudits(Logger.None, Get<IValidator<ListAuditsRequest>>(), Get<IAuditService>(), listed.Id);
        Assert.Equal(audit.Uuid, Assert.Single(audits.Data).Id);

        // The tools' own refusals: an unknown project, an audit that has not finished, a page size out of range.
        var unknown = Assert.Throws<McpException>(() => AuditsTools.ListAudits(Logger.None, Get<IValidator<ListAuditsRequest>>(), Get<IAuditService>(), new string('0', 32)));
        Assert.Contains("Call project_list to find valid projects", unknown.Message);
        var unfinished = Assert.Throws<McpException>(() => HintsTools.ListHints(Logger.None, Get<IValidator<ListHintsRequest>>(), Get<IHintService>(), audit.Uuid, "on_page"));
        Assert.Contains(audit.Uuid, unfinished.Message);
        Assert.Throws<McpException>(() => ProjectsTools.ListProjects(Logger.None, Get<IValidator<ListProjectsRequest>>(), Get<IProjectService>(), pageSize: 0));
    }
}
