/*
 * Gives internal API controllers a shared base. The constructor pulls settings, configuration,
 * license data, the logger and a writeable main database session from static providers. The
 * helpers build responses, turn query strings into models, decide access and load website audit
 * records. A typical crawl endpoint reads its model with GetModel and loads the crawl from the
 * main database. It then switches to a per-crawl ProcessDatabaseSession whose logger carries crawl
 * context. ProcessDatabaseSession stays unset until SetProcessDatabaseSession runs, directly or
 * through GetWebsiteAuditCrawlAndCreateDatabaseSession, so crawl queries need that step first.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Common.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Common.Utilities;
using Dalrotix.Configuration;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Core.HttpServer.Jwt;
using Dalrotix.Core.IO;
using Dalrotix.Core.SignalR;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Json;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.Core.Api.Internal;

/// <summary>
/// Every derived controller inherits this controller/action route template and the SecretKeyPolicy
/// authorization requirement.
/// </summary>
[Route("[controller]/[action]")]
[ApiController]
[Authorize(Policy = "SecretKeyPolicy")]
public abstract class BaseController : ControllerBase
{
    public ILokiLogger LokiLogger { get; set; }
    /// <summary>
    /// Starts as the same object as LokiLogger; SetProcessDatabaseSession replaces it with an
    /// enriched logger while LokiLogger keeps the plain one.
    /// </summary>
    public ILogger Logger { get; set; }
    public ILicenseClient LicenseClient { get; }
    public ILicenseClientContext LicenseClientContext { get; }
    public IApplicationBuilderOptions ApplicationBuilderOptions { get; }
    public SubscriptionLicense License { get; set; }
    public IDataDirectories DataDirectories { get; }
    public bool IsCloud { get; }
    public IMainDatabaseSession MainDatabaseSession { get; }
    public DalrotixConfig DalrotixConfig { get; }

    /// <summary>
    /// Null until SetProcessDatabaseSession assigns it for this controller instance.
    /// </summary>
    public ProcessDatabaseSession ProcessDatabaseSession { get; internal set; }
    public Settings Settings { get; internal set; }

    /// <summary>
    /// Dependencies come from static providers, so derived controllers need only a parameterless
    /// constructor, and each instance opens its own writeable main database session.
    /// </summary>
    protected BaseController()
    {
        Settings = StaticServiceProvider.Common.SettingsHelper.Settings;
        DalrotixConfig = StaticServiceProvider.Common.DalrotixConfig;
        LicenseClientContext = StaticServiceProvider.Common.LicenseClientContext;
        Logger = LokiLogger = StaticServiceProvider.Common.LokiLogger;
        ApplicationBuilderOptions = StaticServiceProvider.ServiceCollection.GetRequiredService<IApplicationBuilderOptions>();
        // Runs after LicenseClientContext is assigned above, since both License and LicenseClient
        // read from it.
        License = LicenseClientContext.GetSubscriptionLicense();
        LicenseClient = LicenseClientContext.LicenseClient;
        MainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
        IsCloud = DalrotixConfig.IsCloud;
        DataDirectories = DalrotixConfig.DataDirectories;
    }

    /// <summary>
    /// Returns the Settings captured at construction, not a fresh read.
    /// </summary>
    protected Settings GetCurrentSettings() => Settings;

    /// <summary>
    /// Saving through the shared helper does not update this instance's Settings property.
    /// </summary>
    protected static void SaveSettingsToDatabase(Settings settings)
    {
        StaticServiceProvider.Common.SettingsHelper.Save(settings);
    }

    public IActionResult HtmlResult(string html)
    {
        var result = Content(html, "text/html", Encoding.UTF8);
        result.StatusCode = 200;
        return result;
    }

    public IActionResult TextResult(string text) => Content(text);

    public IActionResult Json(bool value) => Ok(value);
    public IActionResult Json(bool? value) => Ok(value);
    public IActionResult Json(int value) => Ok(value);
    public IActionResult Json(int? value) => Ok(value);
    /// <summary>
    /// Sending the long as an invariant-culture string keeps all 64 bits exact for JSON readers
    /// that parse numbers as doubles.
    /// </summary>
    public IActionResult Json(long value) => Ok(value.ToString(CultureInfo.InvariantCulture));
    public IActionResult Json(long? value) => Ok(value?.ToString());
    public IActionResult Json(string value) => Ok(value);
    /// <summary>
    /// A task is wrapped in ExporterTaskResponse before serializing; a null task gives Ok(null).
    /// </summary>
    public IActionResult Json(ExporterTask task) => Ok(task is not null ? JsonHelper.Serialize(new ExporterTaskResponse(task)) : null);

    /// <summary>
    /// A non-null value is serialized by JsonHelper and passed to Ok as a string; null passes
    /// straight through.
    /// </summary>
    public IActionResult Json(object value)
        => Ok(value is not null ? JsonHelper.Serialize(value) : null);

    /// <summary>
    /// Builds a JSON object from the query string, with every value written as a JSON string, then
    /// deserializes it into T. For example, ?Id=5&amp;Filter=Not Set becomes
    /// {"Id":"5","Filter":"0"}. With no query keys it returns default(T), which is null for
    /// reference types.
    /// </summary>
    protected T GetModel<T>()
    {
        var savedLastQueries = Request.GetQueryStrings();

        if (savedLastQueries.Keys.Count > 0)
        {
            // The pooled builder goes back to the pool in the finally block even if
            // deserialization throws.
            var queryString = ObjectPools.StringBuilderPool.Get();
            try
            {
                queryString.Append('{');
                foreach (var key in savedLastQueries.Keys)
                {
                    // A value lacking "Not Set" in any letter case is passed through as is;
                    // only values containing it go through the replacement below.
                    if (savedLastQueries[key].AsSpan().IndexOf("Not Set".AsSpan(), StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        // Backslashes are doubled so each one stays a literal backslash inside the
                        // JSON string.
                        queryString.Append($"\"{key}\":\"{savedLastQueries[key].Replace("\\", "\\\\")}\",");
                    }
                    else
                    {
                        // Each occurrence, in any letter case, is replaced with "0": "not set"
                        // becomes "0" and "xNOT SETy" becomes "x0y".
                        queryString.Append($"\"{key}\":\"{savedLastQueries[key].Replace("Not Set", "0", StringComparison.OrdinalIgnoreCase).Replace("\\", "\\\\")}\",");
                    }
                }

                // Drops the comma left after the last key/value pair before the closing brace.
                queryString.TrimComma();
                queryString.Append('}');
                return queryString.ToString().AsMemory().Deserialize<T>(DefaultJsonSerializerOptions.Default);
            }
            finally
            {
                queryString.Return();
            }
        }

        return default;
    }

    /// <summary>
    /// Local connections return at once, and so do external ones when running in Docker. Any other
    /// external call is logged and then rejected with an exception.
    /// </summary>
    protected void ThrowExceptionIfExternalConnection()
    {
        if (!HttpContext!.IsExternal())
        {
            return;
        }

        if (!DalrotixConfig.IsRunningInDocker)
        {
            LogAccessDenied();
            throw new Exception("External access denied");
        }
    }

    /// <summary>
    /// With no message the warning carries only the IP address and endpoint context; otherwise the
    /// message is added as a structured property.
    /// </summary>
    private void LogAccessDenied(string message = null)
    {
        if (string.IsNullOrEmpty(message))
        {
            Logger.ForContext("RemoteIpAddress", GetRemoteIpAddress())
                .ForContext("ApiEndpoint", HttpContext!.Request.Path.Value)
                .Warning("External Access Denied");
        }
        else
        {
            Logger.ForContext("RemoteIpAddress", GetRemoteIpAddress())
                .ForContext("ApiEndpoint", HttpContext!.Request.Path.Value)
                .Warning("External Access Denied: {Message}", message);
        }
    }

    /// <summary>
    /// Falls back to "Unknown" when the connection has no remote address.
    /// </summary>
    private string GetRemoteIpAddress()
        => HttpContext!.Connection.RemoteIpAddress?.ToString() ?? "Unknown";

    /// <summary>
    /// The enriched logger is stored on this instance, so later log lines in the request carry the
    /// crawl fields. The same logger is handed to CreateOrGet.
    /// </summary>
    protected void SetProcessDatabaseSession(WebsiteAuditCrawl websiteAuditCrawl)
    {
        Logger = Logger.ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
            .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
            .ForContext("WebsiteAuditUrl", websiteAuditCrawl.Url);

        ProcessDatabaseSession = ProcessDatabaseSession.CreateOrGet(websiteAuditCrawl, Logger);
    }

    protected string GetExportFilePath()
    {
        var directory = DalrotixConfig.DataDirectories.TempDirectory;
        // The temp directory is created before the path is returned, and every call yields the
        // same fixed Export.xlsx path.
        DirectoryManager.CreateDirectory(directory);

        return Path.Combine(directory, "Export.xlsx");
    }

    /// <summary>
    /// When the crawl is not found, no session is set up and null is returned.
    /// </summary>
    protected WebsiteAuditCrawl GetWebsiteAuditCrawlAndCreateDatabaseSession(long websiteAuditCrawlId, bool refreshCache = false)
    {
        var websiteAuditCrawl = GetWebsiteAuditCrawlById(websiteAuditCrawlId);
        if (websiteAuditCrawl is not null)
        {
            SetProcessDatabaseSession(websiteAuditCrawl);
            AddContentSearchItems(websiteAuditCrawl);
        }

        return websiteAuditCrawl;
    }

    private void AddContentSearchItems(WebsiteAuditCrawl websiteAuditCrawl)
    {
        // Rebuilds DisplayContentSearchItems only when a process session exists, content search is
        // enabled and at least one search item is configured.
        if (ProcessDatabaseSession is not null && websiteAuditCrawl.Settings.DoContentSearch && websiteAuditCrawl.Settings.ContentSearchItems != null && websiteAuditCrawl.Settings.ContentSearchItems.Count > 0)
        {
            websiteAuditCrawl.Settings.DisplayContentSearchItems = ContentSearch.ContentSearcher.RebuildContentSearchItems(ProcessDatabaseSession, websiteAuditCrawl.Settings);
        }
    }

    protected WebsiteAuditCrawl GetWebsiteAudit(long websiteAuditCrawlId)
    {
        var websiteAuditCrawl = GetWebsiteAuditCrawlById(websiteAuditCrawlId);

        return websiteAuditCrawl is null ? null : websiteAuditCrawl;
    }

    public UserIdentity GetUser()
        => JwtToken.GetUser(User.Identity as ClaimsIdentity);

    public int GetUserId()
    {
        var settings = Settings;
        // Uses the stored settings UserId, or 0 when it is unset, as the fallback passed to
        // JwtToken.GetUserId.
        return JwtToken.GetUserId(User.Identity as ClaimsIdentity, settings.UserId.GetValueOrDefault());
    }

    public string GetIpAddress()
    {
        // Takes the last non-empty comma-separated entry, so a header of "a, b" yields b. An entry
        // that is not a valid IP address falls through to the connection's own address.
        var xForwardedFor = HttpContext.Request.Headers["X-Forwarded-For"].ToString()
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault();

        if (xForwardedFor != null && System.Net.IPAddress.TryParse(xForwardedFor, out var ip))
        {
            return ip.ToString();
        }

        // Can return null when the connection has no remote address.
        return HttpContext.Connection.RemoteIpAddress?.ToString();
    }

    /// <summary>
    /// Outside cloud mode this always denies. In cloud mode the caller's license UUID must match
    /// the configured one exactly. Under Docker the run UUID must also match the
    /// NOMAD_META_run_uuid environment variable, and a missing variable denies the call.
    /// </summary>
    protected bool CanQuerySqlAuthorised(string cloudLicenseUuid, string runUuid)
    {
        if (!IsCloud)
        {
            return false;
        }

        // Okay what we want to do here is to decide if the caller should be able to query for the database
        // We will use the cloud license uuid and the run uuid to verify the caller
        if (string.IsNullOrEmpty(cloudLicenseUuid))
        {
            return false;
        }

        // If the supplied cloud license uuid is not equal to the configured cloud license uuid, then it is not authorised
        if (!cloudLicenseUuid.Equals(DalrotixConfig.CloudLicenseUuid, StringComparison.Ordinal))
        {
            return false;
        }

        // If we are running in docker, then the run uuid is verified as well
        if (EnvironmentConfigurationHelper.IsDocker())
        {
            // We will also check the NOMAD_META_run_uuid in an environment variable, if the caller has the same run uuid as the NOMAD_META_run_uuid, then it is authorised
            var nomadRunUuid = Environment.GetEnvironmentVariable("NOMAD_META_run_uuid");
            if (string.IsNullOrEmpty(nomadRunUuid))
            {
                return false;
            }

            if (string.IsNullOrEmpty(runUuid) || !string.Equals(runUuid, nomadRunUuid, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks run in order: non-cloud allows, then a local request allows, then an authenticated
    /// user allows. Only after those does the secret key decide.
    /// </summary>
    protected bool IsAuthorised()
    {
        if (!IsCloud)
        {
            return true;
        }

        // We will check if the call is LocalHost or from an authenticated browser, if that's the case then they're authorised
        if (HttpContext!.IsLocal())
        {
            return true;
        }

        if (HttpContext.User.Identity != null && HttpContext.User.Identity.IsAuthenticated)
        {
            return true;
        }

        // If we reach here, we are in cloud mode and have a remote call, then the server keys will be used to authorise
        var settings = Settings;

        if (settings.ServerKeys.Count == 0)
        {
            LogAccessDenied("Cloud Server Has No Secret Keys");
            return false;
        }

        // The SecretKey query parameter takes precedence; the header is read only when the query
        // value is empty.
        var secretKey = Request.GetQueryString("SecretKey");
        if (secretKey.IsNullOrEmpty())
        {
            secretKey = Request.Headers["SecretKey"].FirstOrDefault();
        }

        if (secretKey.IsNullOrEmpty())
        {
            LogAccessDenied("No SecretKey Query or HTTP Header");
            return false;
        }

        // Accepts an exact ordinal match against any configured server key or against the cloud
        // license UUID.
        var isAuthorised = settings.ServerKeys.Any(k => string.Equals(k.Key, secretKey, StringComparison.Ordinal))
            || string.Equals(secretKey, DalrotixConfig.CloudLicenseUuid, StringComparison.Ordinal);

        if (!isAuthorised)
        {
            LogAccessDenied("Incorrect Secret Key");
        }

        return isAuthorised;
    }

    public IActionResult GetWebsiteAuditCrawlRequestQueryAsync<TResult>(Dalrotix.WebsiteAuditor.Abstractions.Data.ISavedDatabaseQuery<TResult> query)
    {
        // The crawl id comes from the query string through GetModel.
        var request = GetModel<WebsiteAuditCrawlRequest>();

        return GetWebsiteAuditCrawlRequestQueryAsync(request.WebsiteAuditCrawlId, query);
    }
    public IActionResult GetWebsiteAuditCrawlRequestQueryAsync<TResult>(long websiteAuditCrawlId, Dalrotix.WebsiteAuditor.Abstractions.Data.ISavedDatabaseQuery<TResult> query)
    {
        // An unknown crawl id gives a not-found result.
        var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlId);
        if (websiteAuditCrawl is null)
        {
            return NotFound();
        }

        // ProcessDatabaseSession was set by the lookup above, because a found crawl always goes
        // through SetProcessDatabaseSession.
        return Json(ProcessDatabaseSession.Query(query));
    }

    protected WebsiteAudit GetWebsiteAuditById(long websiteAuditId)
    {
        var websiteAudit = MainDatabaseSession.Query(new Dalrotix.Core.WebsiteAuditor.Queries.GetWebsiteAuditQuery(websiteAuditId));

        // DeserializeAll runs only on a found audit; a null result is returned as is.
        websiteAudit?.DeserializeAll();
        return websiteAudit;
    }

    protected IImmutableList<WebsiteAudit> FetchWebsiteAuditsByIds(IList<long> websiteAuditIds)
    {
        var websiteAudits = MainDatabaseSession.Query(new Dalrotix.Core.WebsiteAuditor.Queries.FetchWebsiteAuditsByIdsQuery(websiteAuditIds));

        // Null entries in the result are skipped by the null-conditional call.
        foreach (var websiteAudit in websiteAudits)
        {
            websiteAudit?.DeserializeAll();
        }

        return websiteAudits;
    }

    protected WebsiteAuditCrawl GetWebsiteAuditCrawlById(long websiteAuditCrawlId)
    {
        // Ids below 1 return null without querying the database.
        if (websiteAuditCrawlId < 1)
        {
            return null;
        }

        var websiteAuditCrawl = MainDatabaseSession.Query(new Dalrotix.Core.WebsiteAuditor.Queries.GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));
        if (websiteAuditCrawl != null)
        {
            websiteAuditCrawl.DeserializeAll();
        }

        return websiteAuditCrawl;
    }
}
