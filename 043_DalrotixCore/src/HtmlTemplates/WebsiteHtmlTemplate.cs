/*
 * Data holder that pairs a host with a template's id, name and number.
 */
namespace Dalrotix.Core.HtmlTemplates;

public class WebsiteHtmlTemplate
{
    public int Id { get; set; }
        
    public string Host { get; set; }

    public string Name { get; set; }
    
    public int TemplateNumber { get; set; }
}
