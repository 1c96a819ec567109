/*
 * Tag record: Projects holds a per-tag project count, set to 0 when the tag is created.
 */
namespace Dalrotix.Core.WebsiteAuditor.Projects;

public sealed record ProjectTag
{
    public long Id { get; set; }
    public string Uuid { get; set; }
    public bool System { get; set; }
    public string Name { get; set; }
    public int Projects { get; set; }
}
