/*
 * Link row tying one tag, by Uuid and copied Name, to one project.
 */
namespace Dalrotix.Core.WebsiteAuditor.Projects;

public sealed class ProjectTags
{
    public long ProjectId { get; set; }
    public string Uuid { get; set; }
    public string Name { get; set; }
}
