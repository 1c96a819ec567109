/*
 * Mutable record holding a name, template number, count, URL count and color.
 */
namespace Dalrotix.Core.WebsiteAuditor;

public sealed record PropertyCountItem
{
    public string Name { get; set; }

    public string TemplateNumber { get; set; }

    public int Count { get; set; }

    public int Urls { get; set; }

    public string Color { get; set; }
}
