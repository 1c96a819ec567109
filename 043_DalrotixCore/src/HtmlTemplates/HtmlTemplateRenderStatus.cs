/*
 * Page counts per template by change kind, with Total computed as the sum of all five counts on
 * each read.
 */
namespace Dalrotix.Core.HtmlTemplates;

public class HtmlTemplateRenderStatus
{
	public int TemplateNumber { get; set; }

	public string TemplateName { get; set; }

	public int NoChange { get; set; }

	public int Created { get; set; }

	public int Modified { get; set; }

	public int Duplicated { get; set; }

	public int Deleted { get; set; }

	public int Total => NoChange + Created + Modified + Duplicated + Deleted;
}
