/*
 * Exposes project tag endpoints that hand each request to a ProjectTagService built in the
 * constructor with the controller's context-scoped logger. Reads return tag lists directly or as
 * JSON. Writes answer JSON false when the request or its key is missing, and true otherwise,
 * without reporting what the service did. Replacing a project's tags deletes all its links first,
 * then relinks each distinct tag name, creating tags that arrive without a Uuid.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Dalrotix.Core.WebsiteAuditor.Projects;
using Dalrotix.Core.WebsiteAuditor.Projects.Requests;

namespace Dalrotix.Core.Api.Internal;

public class ProjectController : BaseController
{
    private readonly ProjectTagService _projectTagService;

    public ProjectController()
    {
        // The logger is scoped to the runtime controller type before the service receives it.
        Logger = Logger.ForContext(GetType());

        _projectTagService = new ProjectTagService(Logger);
    }

    [HttpGet]
    public IList<ProjectTag> UsedTags()
    {
        return _projectTagService.FetchUsedProjectTags();
    }
    
    [HttpGet]
    public IList<ProjectTag> AvailableTags()
    {
        return _projectTagService.FetchAllProjectTags();
    }

    [HttpPost]
    public IActionResult CreateTag(CreateProjectTag createProjectTag)
    {
        if (createProjectTag?.Name == null)
        {
            return Json(false);
        }
        
        _projectTagService.CreateProjectTag(createProjectTag.Name);

        return Json(true);
    }
    
    [HttpPost]
    public IActionResult DeleteTag(DeleteProjectTag deleteProjectTag)
    {
        if (deleteProjectTag?.Uuid == null)
        {
            return Json(false);
        }
        
        _projectTagService.DeleteProjectTag(deleteProjectTag.Uuid);

        return Json(true);
    }
    
    [HttpPost]
    public IActionResult UpdateTag(UpdateProjectTag updateProjectTag)
    {
        if (updateProjectTag?.Uuid == null)
        {
            return Json(false);
        }

        _projectTagService.UpdateProjectTagCommand(updateProjectTag.Uuid, updateProjectTag.Name);

        return Json(true);
    }
    
    [HttpGet]
    public IActionResult ProjectTags(long projectId)
    {
        return Json(_projectTagService.FetchUsedProjectTags(projectId));
    }
    
    [HttpGet]
    public IActionResult ProjectTagOptions(long projectId)
    {
        return Json(_projectTagService.FetchProjectTagOptions(projectId));
    }
    
    [HttpPost]
    public IActionResult UpdateProjectTags(UpdateProjectTags updateProjectTags)
    {
        if (updateProjectTags?.ProjectId == null)
        {
            return Json(false);
        }
        
        // Existing links are removed up front, so the loop rebuilds the whole set and any tag left
        // out of the request ends up unlinked.
        _projectTagService.DeleteProjectTags(updateProjectTags.ProjectId);
        
        // Duplicate names keep only their first entry; for example, two entries named "SEO"
        // produce one link.
        foreach (var projectTag in updateProjectTags.ProjectTags.DistinctBy(t => t.Name))
        {
            if (string.IsNullOrEmpty(projectTag.Uuid))
            {
                var newProjectTag = _projectTagService.GetProjectTagByName(projectTag.Name);

                if (newProjectTag is null)
                {
                    _projectTagService.CreateProjectTag(projectTag.Name);

                    // The Uuid comes from a fresh lookup by name after creation. If the tag is
                    // still not found, it is logged and skipped instead of being linked with an
                    // empty Uuid.
                    newProjectTag = _projectTagService.GetProjectTagByName(projectTag.Name);

                    if (newProjectTag is null)
                    {
                        Logger.Information("Failed to add Project Tag {Name}", projectTag.Name);
                        continue;
                    }
                }

                projectTag.Uuid = newProjectTag.Uuid;
            }
            
            _projectTagService.AddProjectTagToProject(projectTag.Uuid, updateProjectTags.ProjectId);
        }

        return Json(true);
    }
}
