/*
 * Named template paired with a string of selectors, both null until set.
 */
#nullable disable

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration;

public class TemplateSelector
{
    public string Name { get; set; }
    public string Selectors { get; set; }
}
