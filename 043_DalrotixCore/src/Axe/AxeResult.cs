/*
 * Value types holding axe scan output: an AxeResult groups rule results by outcome, each
 * AxeResultItem describes one rule with its affected nodes, and each node carries its HTML and
 * target selectors.
 */
namespace Dalrotix.Core.Axe;

public struct AxeResultItem
{
    public string Id { readonly get; set; }

    public string Description { readonly get; set; }

    public string Help { readonly get; set; }

    public string HelpUrl { readonly get; set; }

    public string Impact { readonly get; set; }

    public List<string> Tags { get; set; }

    /// <summary>
    /// Getter-only, so outside the constructor the node list can only be filled by adding to the
    /// list created there.
    /// </summary>
    public List<AxeResultNode> Nodes { get; }

    public AxeResultItem()
    {
        Id = null;
        Description = null;
        Help = null;
        HelpUrl = null;
        Impact = null;
        Tags = new List<string>();
        Nodes = new List<AxeResultNode>();
    }
}

public struct AxeResultNode
{
    public List<string> Target { readonly get; set; }

    public string Html { readonly get; set; }

    public AxeResultNode()
    {
        Html = null;
        Target = new List<string>();
    }
}

public struct AxeResultNodeItem
{
    public string Id { get; set; }

    public string Impact { get; set; }

    public string Message { get; set; }
}

public struct AxeResult
{
    /// <summary>
    /// Reads zero when Violations is null, which happens for default(AxeResult) because a struct's
    /// default value skips the constructor.
    /// </summary>
    public int TotalViolations => Violations?.Count ?? 0;

    public List<AxeResultItem> Violations { get; internal set; }

    public List<AxeResultItem> Passes { get; internal set; }

    public List<AxeResultItem> Inapplicable { get; internal set; }

    public List<AxeResultItem> Incomplete { get; internal set; }

    public AxeResult()
    {
        Violations = new List<AxeResultItem>();
        Passes = new List<AxeResultItem>();
        Inapplicable = new List<AxeResultItem>();
        Incomplete = new List<AxeResultItem>();
    }
}
