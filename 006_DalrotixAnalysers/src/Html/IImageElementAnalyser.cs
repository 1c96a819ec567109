using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Analysers.Html;

/// <summary>
/// Options shows how the analysis was configured, for example whether alt text is checked.
/// </summary>
public interface IImageElementAnalyser
{
	IImageElementOptions Options { get; }

	/// <summary>
	/// Analyse the images of an HTML document.
	/// </summary>
	ImageElementAnalyserResults Analyse(IQueryableHtmlDocument htmlDocument);
}
