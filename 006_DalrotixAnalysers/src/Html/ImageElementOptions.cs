/*
 * HtmlDocumentAnalyser sets AnalyseAltText from its CheckImageAltText option.
 */
namespace Dalrotix.Analysers.Html;

public sealed class ImageElementOptions : IImageElementOptions
{
	public bool AnalyseAltText { get; set; } = true;
}
