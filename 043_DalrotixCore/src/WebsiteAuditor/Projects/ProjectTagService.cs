/*
 * Manages project tags and the links between tags and projects, using one writeable main database
 * session that every method shares. Reads go straight to query objects. Writes go through
 * RunCommand, which reports whether the transaction committed. A write that changes which projects
 * carry a tag is followed by SyncProjectTagCountsCommand, so the stored per-tag project counts
 * catch up; most methods do this only after a commit. Write methods return nothing and catch and
 * log exceptions raised inside their try blocks, so callers get no signal of success or failure.
 */
using Dalrotix.Common.Strings;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Projects.Commands;
using Dalrotix.Core.WebsiteAuditor.Projects.Queries;
using Dalrotix.Core.WebsiteAuditor.Projects.Responses;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Projects;

public sealed class ProjectTagService
{
    private readonly Serilog.ILogger _logger;
    private readonly MainDatabaseSession _mainDatabaseSession;

    public ProjectTagService(Serilog.ILogger logger)
    {
        // ForContext tags each log event with this class's type as its source context.
        _logger = logger.ForContext(this.GetType());

        _mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
    }

    public ProjectTag? GetProjectTag(string uuid)
    {
        return _mainDatabaseSession.Query(new GetProjectTagQuery(uuid));
    }

    public ProjectTag? GetProjectTagByName(string name)
    {
        return _mainDatabaseSession.Query(new GetProjectTagByNameQuery(name));
    }

    public bool IsProjectTagNameUnique(string name)
    {
        return _mainDatabaseSession.Query(new IsProjectTagNameUniqueQuery(name));
    }

    public List<ProjectTag> FetchAllProjectTags()
    {
        return _mainDatabaseSession.Query(new FetchProjectTagListQuery(false));
    }

    public List<ProjectTag> FetchUsedProjectTags()
    {
        return _mainDatabaseSession.Query(new FetchProjectTagListQuery(true));
    }

    /// <summary>
    /// This overload returns the link rows for one project, not tag records with counts.
    /// </summary>
    public List<ProjectTags> FetchUsedProjectTags(long projectId)
    {
        return _mainDatabaseSession.Query(new FetchProjectTagsQuery(projectId));
    }

    public List<ProjectTagOption> FetchProjectTagOptions(long projectId)
    {
        // Loads every tag and this project's links. A tag is marked Selected when a link has the
        // same Uuid under ordinal comparison. For example, tags A, B and C with one project link
        // to B give three options, and only B is selected. A null link list leaves every option
        // unselected.
        var tags = _mainDatabaseSession.Query(new FetchProjectTagListQuery(false));
        var projectTags = _mainDatabaseSession.Query(new FetchProjectTagsQuery(projectId));

        var tagOptions = new List<ProjectTagOption>();

        foreach (var tag in tags)
        {
            tagOptions.Add(new ProjectTagOption()
            {
                Name = tag.Name,
                Uuid = tag.Uuid,
                Selected = projectTags != null && projectTags.Exists(t => string.Equals(t.Uuid, tag.Uuid, StringComparison.Ordinal)),
            });
        }

        return tagOptions;
    }

    public void CreateProjectTag(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // A name that is not unique ends the call silently, with nothing written or logged. This
        // check sits outside the try, so its exceptions reach the caller.
        if (!this.IsProjectTagNameUnique(name))
        {
            return;
        }

        try
        {
            // A new tag is a non-system tag with a fresh Uuid without hyphens and a count of zero
            // until a later sync recounts it.
            var projectTag = new ProjectTag()
            {
                Uuid = UuidFactory.NewNoHyphens(),
                Name = name,
                System = false,
                Projects = 0,
            };

            var command = new CreateProjectTagCommand(projectTag);
            RunCommand(command);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error creating project tag {Name}", name);
        }
    }

    public void DeleteProjectTag(string uuid)
    {
        ArgumentNullException.ThrowIfNull(uuid);

        try
        {
            var command = new DeleteProjectTagCommand(uuid);
            var success = RunCommand(command);

            // Counts are resynced only when the delete committed.
            if (success)
            {
                // Also sync counts.
                var command2 = new SyncProjectTagCountsCommand();
                RunCommand(command2);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error deleting project tag {ProjectTagUuid}", uuid);
        }
    }

    public void UpdateProjectTagCommand(string uuid, string name)
    {
        ArgumentNullException.ThrowIfNull(uuid);
        ArgumentNullException.ThrowIfNull(name);

        try
        {
            // Unlike CreateProjectTag, a name clash here is logged as a warning before the call
            // returns.
            var unique = _mainDatabaseSession.Query(new IsProjectTagNameUniqueQuery(name));
            if (!unique)
            {
                _logger.Warning("Project tag {ProjectTagUuid} was not renamed: the name {Name} is not unique", uuid, name);
                return;
            }

            var command = new UpdateProjectTagCommand(uuid, name);
            RunCommand(command);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error update project tag {ProjectTagUuid} {Name}", uuid, name);
        }
    }

    public void AddProjectTagToProject(string uuid, long projectId)
    {
        ArgumentNullException.ThrowIfNull(uuid);

        try
        {
            // The tag must exist because the link row stores a copy of its Name.
            var projectTag = _mainDatabaseSession.Query(new GetProjectTagQuery(uuid));
            if (projectTag == null)
            {
                _logger.Warning("Project tag {ProjectTagUuid} was not found, so it was not added to project {ProjectId}", uuid, projectId);
                return;
            }

            var projectTags = new ProjectTags()
            {
                ProjectId = projectId,
                Uuid = uuid,
                Name = projectTag.Name,
            };

            var success = RunCommand(new AddProjectTagCommand(projectTags));
            // If the insert did not commit, the method returns before the sync, so the counts stay
            // as they were.
            if (!success)
            {
                return;
            }

            var command = new SyncProjectTagCountsCommand();
            RunCommand(command);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error adding project tag {ProjectTagUuid} to project {ProjectId}", uuid, projectId);
        }
    }

    public void DeleteProjectTags(long projectId)
    {
        try
        {
            var command = new DeleteAllProjectTagsCommand(projectId);
            var success = RunCommand(command);

            if (success)
            {
                // Also sync counts.
                var command2 = new SyncProjectTagCountsCommand();
                RunCommand(command2);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error deleting project tags from project {ProjectId}", projectId);
        }
    }

    public void DeleteProjectTagFromProject(long projectId, string uuid)
    {
        ArgumentNullException.ThrowIfNull(uuid);

        try
        {
            var command = new DeleteProjectTagsCommand(projectId, uuid);
            // This goes through ExecuteCommand rather than RunCommand, so the sync below runs with
            // no commit result to check.
            _mainDatabaseSession.ExecuteCommand(command);

            // Also sync counts.
            var command2 = new SyncProjectTagCountsCommand();
            _mainDatabaseSession.ExecuteCommand(command2);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error deleting project tag {ProjectTagUuid} from project {ProjectId}", uuid, projectId);
        }
    }

    private bool RunCommand(IDatabaseCommand command)
    {
        // Returns the Committed flag of the transaction from TryExecuteCommand, so callers can
        // branch on whether the write took effect.
        var transaction = _mainDatabaseSession.TryExecuteCommand(command);
        return transaction.Committed;
    }
}
