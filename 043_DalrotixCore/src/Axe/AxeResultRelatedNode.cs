/*
 * Record for a related node whose Target list starts empty rather than null.
 */
namespace Dalrotix.Core.Axe;

public sealed record AxeResultRelatedNode
{
    public string Html { get; set; }

    public List<string> Target { get; set; }

    public AxeResultRelatedNode()
    {
        Target = new List<string>();
    }
}
