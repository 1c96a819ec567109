/*
 * Template name and number returned by classification for one page.
 */
namespace Dalrotix.Core.HtmlTemplates;

public class HtmlTemplateClassifierResult
{
	public int TemplateNumber { get; set; }

	public string Name { get; set; }
}
