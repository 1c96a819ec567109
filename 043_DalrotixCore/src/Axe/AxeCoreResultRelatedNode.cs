/*
 * Record pairing a related node's HTML with its target selectors; Target starts null.
 */
namespace Dalrotix.Core.Axe;

public sealed record AxeCoreResultRelatedNode
{
    public string Html { get; set; }

    public List<string> Target { get; set; }
}
