/*
 * Mutable record that pairs a name with an integer count.
 */
namespace Dalrotix.Core.WebsiteAuditor;

public sealed record NameAndCountItem
{
    public string Name { get; set; }

    public int Count { get; set; }
}
