/*
 * Implements project listing, lookup, creation, editing, crawl-settings editing and deletion on
 * top of one database session. Reads go through query objects and are mapped to response types,
 * and any UUID that resolves to no row raises ProjectNotFoundException. Writes follow a fixed
 * order: change the WebsiteAudit, call Serialize, then run the insert or update command. Create
 * and Update read the project back so their response shows the stored row, while Delete marks the
 * project and its crawls Cancelled rather than running a delete command.
 */
using System.Collections.Immutable;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Api.Core.Projects.Mappers;
using Dalrotix.Api.Core.Projects.Queries;
using Dalrotix.Api.Core.Projects.Validators;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Projects.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.Projects;

public sealed class ProjectService : IProjectService
{
    private readonly IMainDatabaseSession _session;

    public ProjectService(IMainDatabaseSession session)
    {
        _session = session;
    }

    public ProjectListResult List(ListProjectsRequest request)
    {
        var rows = _session.Query(new FetchProjectListItemsQuery(request.Search, request.Page, request.PageSize));
        // The count takes only the search term, not the paging values, so total is every matching
        // project while rows holds just the requested page.
        var total = _session.Query(new GetProjectListCountQuery(request.Search));
        return new ProjectListResult(
            rows.Select(ProjectListItemMapper.ToResponse).ToList(),
            total);
    }

    public ProjectResponse Get(GetProjectRequest request)
    {
        var detail = _session.Query(new GetProjectByUuidQuery(request.Id));
        if (detail is null)
        {
            throw new ProjectNotFoundException(request.Id);
        }

        return ProjectMapper.ToResponse(detail);
    }

    public ProjectSettingsResponse GetSettings(GetProjectRequest request)
    {
        var row = _session.Query(new GetProjectSettingsByUuidQuery(request.Id));
        if (row is null)
        {
            throw new ProjectNotFoundException(request.Id);
        }

        // WebsiteAuditCrawlSettings.Create takes a project, so the stored settings string is
        // wrapped in a temporary WebsiteAudit that has only SerializedSettings set.
        var project = new Dalrotix.Core.WebsiteAuditor.WebsiteAudit
        {
            SerializedSettings = row.SerializedSettings
        };
        // A null or empty stored string gives default settings instead of being parsed.
        var settings = string.IsNullOrEmpty(project.SerializedSettings)
            ? new Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings()
            : Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings.Create(project);

        return ProjectSettingsMapper.ToResponse(settings);
    }

    public ProjectResponse Create(CreateProjectRequest request)
    {
        // The crawl settings start with the request URL, so a new project's settings URL matches
        // its own; request settings, if any, are applied on top.
        var settings = new Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings { Url = request.Url };

        if (request.Settings is not null)
        {
            ProjectSettingsApplier.Apply(settings, request.Settings);
        }

        var project = new Dalrotix.Core.WebsiteAuditor.WebsiteAudit
        {
            Name = request.Name,
            Url = request.Url,
            Imported = false,
            LatestStatus = Dalrotix.Core.WebsiteAuditor.WebsiteAuditorStatus.None,
            Settings = settings
        };
        // Serialize runs after the last change and before the command, the same order Update,
        // Delete and UpdateSettings use.
        project.Serialize();

        _session.ExecuteCommand(new InsertWebsiteAuditCommand(project));

        // The project is read back by its UUID so the response is built from the stored detail
        // row; if that row is not found, the call throws instead of returning.
        var detail = _session.Query(new GetProjectByUuidQuery(project.Uuid))
            ?? throw new ProjectNotFoundException(project.Uuid);

        return ProjectMapper.ToResponse(detail);
    }

    public ProjectResponse Update(UpdateProjectRequest request)
    {
        var project = _session.Query(new GetWebsiteAuditByUuidQuery(request.Id));
        if (project is null)
        {
            throw new ProjectNotFoundException(request.Id);
        }

        // A null field means "leave unchanged"; an empty string is not null and still overwrites.
        if (request.Name is not null)
        {
            project.Name = request.Name;
        }

        if (request.Description is not null)
        {
            project.Description = request.Description;
        }

        if (request.Url is not null)
        {
            project.Url = request.Url;
            // A new URL is copied into the crawl settings too, creating default settings first
            // when the project has none.
            project.Settings ??= new Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings();
            project.Settings.Url = request.Url;
        }

        project.Serialize();

        _session.ExecuteCommand(new UpdateWebsiteAuditCommand(project));

        var detail = _session.Query(new GetProjectByUuidQuery(request.Id))
            ?? throw new ProjectNotFoundException(request.Id);

        return ProjectMapper.ToResponse(detail);
    }

    public void Delete(GetProjectRequest request)
    {
        var project = _session.Query(new GetWebsiteAuditByUuidQuery(request.Id));
        if (project is null)
        {
            throw new ProjectNotFoundException(request.Id);
        }

        // The running-crawl check comes before any write, so a refused delete leaves the project
        // and its crawls untouched.
        var hasRunningCrawl = _session.Query(new ProjectHasRunningCrawlQuery(project.Id));
        if (hasRunningCrawl)
        {
            throw new AuditAlreadyRunningException(request.Id);
        }

        project.LatestStatus = Dalrotix.Core.WebsiteAuditor.WebsiteAuditorStatus.Cancelled;
        project.Serialize();
        _session.ExecuteCommand(new UpdateWebsiteAuditCommand(project));

        // The int.MaxValue and 1 arguments ask for the crawls as one large page, so each crawl
        // gets its status set to Cancelled.
        var crawls = _session.Query(new FetchWebsiteAuditCrawlsQuery(project.Id, int.MaxValue, 1));
        foreach (var crawl in crawls)
        {
            crawl.Status = Dalrotix.Core.WebsiteAuditor.WebsiteAuditorStatus.Cancelled;
            _session.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(crawl));
        }

        // Tag counts are resynced after the project and crawl statuses change.
        _session.ExecuteCommand(new SyncProjectTagCountsCommand());
    }

    public ProjectSettingsResponse UpdateSettings(UpdateProjectSettingsRequest request)
    {
        var project = _session.Query(new GetWebsiteAuditByUuidQuery(request.Id));
        if (project is null)
        {
            throw new ProjectNotFoundException(request.Id);
        }

        // Existing settings are changed in place; a project without settings gets defaults before
        // the request is applied.
        var settings = project.Settings
            ?? new Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings();

        ProjectSettingsApplier.Apply(settings, request.Settings);
        project.Settings = settings;
        project.Serialize();

        _session.ExecuteCommand(new UpdateWebsiteAuditCommand(project));

        // Unlike Update, the response comes from the in-memory settings and not from a second
        // read.
        return ProjectSettingsMapper.ToResponse(settings);
    }
}
