/*
 * Row shape of the Breadcrumb table, with a Children list that starts empty for building a tree.
 */
namespace Dalrotix.Core.Breadcrumbs;

public sealed record Breadcrumb
{
    public long Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// FetchChrildrenBreadcrumbsQuery matches this value against a GLOB pattern.
    /// </summary>
    public string Filter { get; set; }
    public string Parent { get; set; }
    public int Count { get; set; }
    public int Depth { get; set; }
    public bool HasChildren { get; set; }
    public bool HasGrandChildren { get; set; }

    public List<Breadcrumb> Children { get; set; } = [];
}
