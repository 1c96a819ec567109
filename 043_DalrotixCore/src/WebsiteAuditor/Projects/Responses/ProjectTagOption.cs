/*
 * One tag choice for a project; Selected marks tags already attached.
 */
namespace Dalrotix.Core.WebsiteAuditor.Projects.Responses;

public sealed record ProjectTagOption
{
    public string Uuid { get; set; }
    public string Name { get; set; }
    public bool Selected { get; set; }
}
