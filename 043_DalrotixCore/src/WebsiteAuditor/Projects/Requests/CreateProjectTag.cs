/*
 * Request body that carries only the name for a new tag.
 */
namespace Dalrotix.Core.WebsiteAuditor.Projects.Requests;

public sealed record CreateProjectTag
{
    public string Name { get; set; }
}
