/*
 * A node in a site-structure tree that holds a path segment, counts and depth. Nested items go in
 * Children, which starts as an empty list so callers can add to it without a null check.
 */
namespace Dalrotix.Core.WebsiteAuditor.SiteStructure;

public class SiteStructureItem
{
    public string Id { get; } = Guid.Empty.ToString();

    public string ParentId { get; set; }

    public string Segment { get; set; }

    public string Name { get; set; }

    public string Filter { get; set; }

    public string Parent { get; set; }

    public int Count { get; set; }

    public int Depth { get; set; }

    public bool HasChildren { get; set; }

    public bool HasGrandChildren { get; set; }

    public List<SiteStructureItem> Children { get; set; } = [];
}
