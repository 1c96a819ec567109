/*
 * Serves audit operations over the main database session: listing a project's audits, reading one
 * audit with its summary, status, URLs and columns, starting a new audit, and requesting pause,
 * resume, stop or delete. Project UUIDs from requests are first resolved to internal website audit
 * ids, and a missing project or audit is reported as a typed exception. Status changes only record
 * a requested status, serialize the crawl and save it with UpdateWebsiteAuditCrawlCommand.
 * Single-audit responses go through ToResponse, which hydrates UI data and asks AuditHintLoader
 * for the previous audit. URL listing loads hints through AuditHintLoader and runs a report query
 * on a per-crawl database session.
 */
using Serilog;
using Dalrotix.Api.Abstractions.V1.Audits.Requests;
using Dalrotix.Api.Abstractions.V1.Audits.Responses;
using Dalrotix.Api.Core.Audits.Mappers;
using Dalrotix.Api.Core.Audits.Queries;
using Dalrotix.Api.Core.Hints;
using Dalrotix.Api.Core.Hints.Mappers;
using Dalrotix.Api.Core.Projects;
using Dalrotix.Api.Core.Projects.Queries;
using Dalrotix.Api.Core.Urls;
using Dalrotix.Core;
using Dalrotix.Core.Api.Internal;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.Audits;

public sealed class AuditService : IAuditService
{
    private readonly IMainDatabaseSession _session;
    private readonly ILogger _logger;
    private readonly AuditHintLoader _hintLoader;

    // Server-side cap on the number of representative URLs returned by the sample endpoint.
    public const int MaxSampleUrls = 50;

    public AuditService(IMainDatabaseSession session, ILogger logger, AuditHintLoader hintLoader)
    {
        _session = session;
        // ForContext tags every log event written through this logger with AuditService as its
        // source context.
        _logger = logger.ForContext<AuditService>();
        _hintLoader = hintLoader;
    }

    public AuditListResult List(ListAuditsRequest request)
    {
        // The request's ProjectId is a UUID; crawl queries need the internal website audit id, and
        // null means there is no such project.
        var websiteAuditId = _session.Query(new GetWebsiteAuditIdByUuidQuery(request.ProjectId));
        if (websiteAuditId is null)
        {
            throw new ProjectNotFoundException(request.ProjectId);
        }

        // The same converted status filter feeds both the page query and the count query, so the
        // total matches the filtered items.
        var status = AuditStatusMap.FromApi(request.Status);

        var crawls = _session.Query(new FetchWebsiteAuditCrawlsForApiQuery(
            websiteAuditId.Value,
            request.Page,
            request.PageSize,
            status));

        // Counted separately from the page fetch, so the total covers every matching crawl and not
        // just this page.
        var total = _session.Query(new GetWebsiteAuditCrawlsCountForApiQuery(websiteAuditId.Value, status));

        return new AuditListResult(
            crawls.Select(c => AuditMapper.ToListItemResponse(c, request.ProjectId)).ToList(),
            total);
    }

    public AuditResponse Get(GetAuditRequest request)
    {
        var crawl = _session.Query(new GetWebsiteAuditCrawlByUuidQuery(request.Id));
        if (crawl is null)
        {
            throw new AuditNotFoundException(request.Id);
        }

        return ToResponse(crawl);
    }

    public AuditResponse GetLatest(GetLatestAuditRequest request)
    {
        var websiteAuditId = _session.Query(new GetWebsiteAuditIdByUuidQuery(request.ProjectId));
        if (websiteAuditId is null)
        {
            throw new ProjectNotFoundException(request.ProjectId);
        }

        // A null id and a non-positive id both mean the project has no crawl yet; either case is
        // reported as not found under the project id.
        var crawlId = _session.Query(new GetLatestWebsiteAuditCrawlIdQuery(websiteAuditId.Value));
        if (crawlId is null or <= 0)
        {
            throw new AuditNotFoundException(request.ProjectId);
        }

        // The full crawl is loaded by its numeric id; a crawl that cannot be loaded here is also
        // reported as not found.
        var crawl = _session.Query(new GetWebsiteAuditCrawlByIdQuery(crawlId.Value));
        if (crawl is null)
        {
            throw new AuditNotFoundException(request.ProjectId);
        }

        return ToResponse(crawl);
    }

    public AuditSummaryResponse GetSummary(GetAuditRequest request)
    {
        var crawl = _session.Query(new GetWebsiteAuditCrawlByUuidQuery(request.Id))
            ?? throw new AuditNotFoundException(request.Id);

        // Summaries exist only for finished audits; the exception carries the API form of the
        // current status.
        if (crawl.Status != WebsiteAuditorStatus.Finished)
        {
            throw new AuditNotFinishedException(request.Id, AuditStatusMap.ToApi(crawl.Status));
        }

        // Hydrates UI data and hint statistics, so it must run before HintStatistics is read
        // below.
        crawl.DeserializeBasicUIData();

        // A missing project UUID becomes an empty string instead of failing the request.
        var projectUuid = _session.Query(new GetProjectUuidByIdQuery(crawl.WebsiteAuditId)) ?? string.Empty;

        var currentStatistics = crawl.HintStatistics;

        // Finds the crawl before this one in the same project; if there is none, both
        // previousCrawl and previousStatistics stay null for the mapper.
        var previousCrawl = _session.Query(new GetPreviousWebsiteAuditCrawlQuery(crawl.WebsiteAuditId, crawl.Id));
        previousCrawl?.DeserializeBasicUIData();

        var previousStatistics = previousCrawl?.HintStatistics;

        return AuditSummaryMapper.ToSummaryResponse(
            crawl, projectUuid, currentStatistics, previousCrawl, previousStatistics);
    }

    public AuditResponse Start(StartAuditRequest request)
    {
        var existing = _session.Query(new GetWebsiteAuditByUuidQuery(request.ProjectId));
        if (existing is null)
        {
            throw new ProjectNotFoundException(request.ProjectId);
        }

        // Settings are deserialized first so the overrides land on loaded values, and the same
        // object is then handed to the manager.
        existing.DeserializeAll();
        AuditSettingsOverridesApplier.Apply(existing.Settings, request.SettingsOverrides);

        // A manager is built on each call from this logger and the shared static config, and it
        // creates a new crawl for the existing project.
        var result = new WebsiteAuditManager(_logger, StaticServiceProvider.Common.DalrotixConfig)
            .CreateAuditForExistingProject(existing);

        if (result.IsError)
        {
            // Errors are split by message text: any message containing "running" becomes
            // AuditAlreadyRunningException, and all other errors become AuditStartFailedException
            // carrying the message.
            if (IsAlreadyRunning(result.ErrorMessage))
            {
                throw new AuditAlreadyRunningException(request.ProjectId);
            }

            throw new AuditStartFailedException(request.ProjectId, result.ErrorMessage);
        }

        // A successful result is expected to hold the new crawl, hence the null-forgiving
        // operator.
        return ToResponse(result.WebsiteAuditCrawl!);
    }

    public AuditResponse Pause(GetAuditRequest request)
    {
        // Pause is allowed only from Running and records PauseRequested rather than Paused.
        return TransitionStatus(
            request.Id, "pause", WebsiteAuditorStatus.PauseRequested,
            current => current == WebsiteAuditorStatus.Running);
    }

    public AuditResponse Resume(GetAuditRequest request)
    {
        // Resume is allowed only from Paused and records ResumeRequested.
        return TransitionStatus(
            request.Id, "resume", WebsiteAuditorStatus.ResumeRequested,
            current => current == WebsiteAuditorStatus.Paused);
    }

    public AuditResponse Stop(GetAuditRequest request)
    {
        // Stop is allowed from Running or Paused and records StopRequested.
        return TransitionStatus(
            request.Id, "stop", WebsiteAuditorStatus.StopRequested,
            current => current == WebsiteAuditorStatus.Running || current == WebsiteAuditorStatus.Paused);
    }

    public AuditResponse Delete(GetAuditRequest request)
    {
        var crawl = _session.Query(new GetWebsiteAuditCrawlByUuidQuery(request.Id))
            ?? throw new AuditNotFoundException(request.Id);

        // Unlike the pause, resume and stop transitions, delete checks no current status before
        // recording DeleteRequested.
        crawl.Status = WebsiteAuditorStatus.DeleteRequested;
        crawl.SavedStatusAt = DateTime.Now;
        crawl.Scheduled = false;
        // Serialize runs before the update command, so the command saves the changed crawl.
        crawl.Serialize();

        _session.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(crawl, false, false));

        _logger.Information("requested delete of audit {WebsiteAuditCrawlId}", crawl.Id);

        return ToResponse(crawl);
    }

    /// <summary>
    /// Unlike the summary, status can be read in any audit state.
    /// </summary>
    public AuditStatusResponse GetStatus(GetAuditRequest request)
    {
        var crawl = _session.Query(new GetWebsiteAuditCrawlByUuidQuery(request.Id))
            ?? throw new AuditNotFoundException(request.Id);

        var projectUuid = _session.Query(new GetProjectUuidByIdQuery(crawl.WebsiteAuditId)) ?? string.Empty;

        return new AuditStatusResponse(
            crawl.Uuid,
            projectUuid,
            AuditStatusMap.ToApi(crawl.Status),
            string.IsNullOrEmpty(crawl.Error) ? null : crawl.Error,
            new AuditProgressResponse(crawl.NumberOfQueuedUrls, crawl.NumberOfAuditedUrls, crawl.CompletionPercentage));
    }


    public AuditUrlListResult ListUrls(ListAuditUrlsRequest request)
    {
        // Counting is enabled, so the total is the number of matching URLs across all pages, not
        // just this page.
        var (items, total) = QueryAffectedUrls(request.AuditId, request.UrlFilterId, request.Page, request.PageSize, disableCount: false);

        var urls = items.Select(url => new Dalrotix.Api.Abstractions.V1.Hints.Responses.HintUrlResponse(url)).ToList();

        return new AuditUrlListResult(urls, total);
    }

    public AuditUrlSampleResult SampleUrls(SampleAuditUrlsRequest request)
    {
        // The sample always asks for page 1 with MaxSampleUrls rows and counting disabled, so at
        // most 50 URLs come back.
        var (items, _) = QueryAffectedUrls(request.AuditId, request.UrlFilterId, 1, MaxSampleUrls, disableCount: true);

        // Representative set only — the full matching count is not exposed here.
        var urls = items.Select(url => new Dalrotix.Api.Abstractions.V1.Hints.Responses.HintUrlResponse(url)).ToList();

        return new AuditUrlSampleResult(urls);
    }

    /// <summary>
    /// Queries URL rows matching a hint's url-level filter. Returns one page of url values plus
    /// the total matching count (or, when <paramref name="disableCount"/> is true, a count of the
    /// returned items).
    /// </summary>
    private (IReadOnlyList<string> Urls, int Total) QueryAffectedUrls(
        string auditId, string urlFilterId, int page, int pageSize, bool disableCount)
    {
        // Loads the crawl and its hint list for the audit id.
        var (crawl, hints) = _hintLoader.Load(auditId, null);

        // Resolve the hint that owns the url filter.
        var hint = hints.FirstOrDefault(h => HintCodeMap.Matches(h.Id, urlFilterId));
        if (hint is null)
        {
            // An unknown url filter id is reported as a missing hint for this audit.
            throw new Hints.HintNotFoundException(urlFilterId, auditId);
        }

        // UrlsOnly limits the explorer request to URL values; the page, size and count flag here
        // are reused for the report query below.
        var request = new ExplorerRequest
        {
            HintId = hint.Id,
            PageNumber = page,
            PageSize = pageSize,
            DisableCount = disableCount,
            UrlsOnly = true,
        };

        // Builds report query settings from the explorer request and the crawl; the Hint out value
        // is discarded.
        var querySettings = WebsiteAuditorReportExplorerController.GetReportQuerySettings(
            request, crawl, out Hint _);

        // The lease holds a crawl-specific session and is disposed when the method returns, so the
        // query and URL extraction both finish while it is held.
        using var lease = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
        var results = lease.Session.QueryWithAttach(new ReportQuery<UrlResource>(
            "UrlResource", querySettings, page, pageSize, disableCount: disableCount));

        if (results is null)
        {
            // A null result means no matches: an empty list and a total of zero.
            return (Array.Empty<string>(), 0);
        }

        if (!string.IsNullOrEmpty(results.Error))
        {
            // An error message containing both "regex" and "timeout" is flagged as a regex
            // timeout; any other error is passed on unflagged.
            var isRegexTimeout = results.Error.Contains("regex", StringComparison.OrdinalIgnoreCase)
                && results.Error.Contains("timeout", StringComparison.OrdinalIgnoreCase);
            throw new Urls.UrlQueryFailedException(results.Error, isRegexTimeout);
        }

        var urls = ExtractUrls(results);
        // With counting disabled, results.Total is ignored and the total is the number of
        // extracted URLs; for example, 37 usable rows give 37.
        var total = disableCount ? urls.Count : results.Total;

        return (urls, total);
    }

    /// <summary>
    /// Takes the Url value from each row that is a string-keyed dictionary; other row types, rows
    /// without Url, null values and empty text are skipped, so the list can be shorter than the
    /// page.
    /// </summary>
    private static List<string> ExtractUrls(ReportQueryResults results)
    {
        var urls = new List<string>();

        if (results.Items != null)
        {
            foreach (var item in results.Items)
            {
                if (item is not IDictionary<string, object> row)
                {
                    continue;
                }

                if (row.TryGetValue("Url", out var value) && value is not null)
                {
                    var text = value.ToString();
                    if (!string.IsNullOrEmpty(text))
                    {
                        urls.Add(text);
                    }
                }
            }
        }

        return urls;
    }

    /// <summary>
    /// Shared by pause, resume and stop: load the crawl, test its current status with the
    /// predicate, record the requested status and save it. The action name is used only in the
    /// error and the log.
    /// </summary>
    private AuditResponse TransitionStatus(
        string uuid,
        string action,
        WebsiteAuditorStatus newStatus,
        Func<WebsiteAuditorStatus, bool> isAllowedFromCurrent)
    {
        var crawl = _session.Query(new GetWebsiteAuditCrawlByUuidQuery(uuid))
            ?? throw new AuditNotFoundException(uuid);

        if (!isAllowedFromCurrent(crawl.Status))
        {
            // A rejected transition reports the API status and the attempted action, and nothing
            // is saved.
            throw new InvalidAuditStateException(uuid, AuditStatusMap.ToApi(crawl.Status), action);
        }

        crawl.Status = newStatus;
        crawl.SavedStatusAt = DateTime.Now;
        // Each accepted transition stamps the status time and clears Scheduled before saving.
        crawl.Scheduled = false;

        if (newStatus == WebsiteAuditorStatus.ResumeRequested)
        {
            // On resume, the stored stop reason is removed by its own command before the crawl
            // itself is saved.
            _session.ExecuteCommand(new RemoveReasonForStopCommand(crawl));
        }

        crawl.Serialize();

        _session.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(crawl, false, false));

        _logger.Information("{Action} audit {WebsiteAuditCrawlId} -> {Status}", action, crawl.Id, newStatus);

        return ToResponse(crawl);
    }

    public IReadOnlyList<ColumnGroupResponse> DiscoverColumns(DiscoverColumnsRequest request)
    {
        var crawl = _session.Query(new GetWebsiteAuditCrawlByUuidQuery(request.AuditId))
            ?? throw new AuditNotFoundException(request.AuditId);

        // Like the summary, column discovery needs a finished audit.
        if (crawl.Status != WebsiteAuditorStatus.Finished)
        {
            throw new AuditNotFinishedException(request.AuditId, AuditStatusMap.ToApi(crawl.Status));
        }

        // Here the full crawl is deserialized, not just its basic UI data, before column groups
        // are built from it.
        crawl.DeserializeAll();
        var reportScope = ColumnScopeMap.ToReportUrlScope(request.Scope);
        var groups = DataBuilder.ColumnsGroups<UrlResource>(reportScope, crawl);
        return ColumnGroupMapper.ToResponse(groups);
    }

    /// <summary>
    /// Matches "running" anywhere in the message, ignoring case; a null or empty message never
    /// matches.
    /// </summary>
    private static bool IsAlreadyRunning(string? errorMessage)
    {
        return !string.IsNullOrEmpty(errorMessage)
            && errorMessage.Contains("running", StringComparison.OrdinalIgnoreCase);
    }

    private AuditResponse ToResponse(Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawl crawl)
    {
        // Hydrate the UI data and hint statistics for a consistent picture of the audit.
        crawl.DeserializeBasicUIData();

        var projectUuid = _session.Query(new GetProjectUuidByIdQuery(crawl.WebsiteAuditId)) ?? string.Empty;

        // AuditHintLoader reports whether a previous audit exists and, when it can, that audit's
        // UUID.
        var (hasPreviousAudit, previousCrawlUuid) = _hintLoader.ResolvePreviousAudit(crawl);

        return AuditMapper.ToResponse(
            crawl,
            projectUuid,
            crawl.HintStatistics,
            previousCrawlUuid,
            previousCrawlUuid is not null || hasPreviousAudit);
    }
}
