/*
 * Image counts with and without alt text, plus the matched elements, for one analysed document.
 */
using Dalrotix.HtmlParser.Abstractions.Dom;

using System.Collections.ObjectModel;

namespace Dalrotix.Analysers.Html;

public sealed class ImageElementAnalyserResults
{
	public int Total { get; set; }

	public int WithAltText { get; set; }

	public int WithoutAltText { get; set; }

	public ReadOnlyCollection<IElement> Images { get; set; }
}
