/*
 * Header name and value pair, both plain strings that are null until set.
 */
#nullable disable

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration;

public class CustomHeader
{
    public string Name { get; set; }
    public string Value { get; set; }
}
