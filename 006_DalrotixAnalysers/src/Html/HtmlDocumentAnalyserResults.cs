/*
 * Holds what one analysis pass found. HtmlDocumentAnalyser's Analyse and AnalyseBasic create a new
 * instance per document and fill it step by step, so fields of skipped or failed steps keep their
 * defaults. HasError can be set without Error when the head or body is empty.
 */
using Dalrotix.HtmlParser.TextExtraction;

namespace Dalrotix.Analysers.Html;

public sealed class HtmlDocumentAnalyserResults
{
	public bool HasError { get; set; }

	public bool InvalidHtml { get; set; }

	public string Error { get; set; }

	public string Lang { get; set; }

	public bool EmptyHead { get; set; }

	public bool EmptyBody { get; set; }

	/// <summary>
	/// These stay null when GetPagination never runs: after an early return, and always from
	/// AnalyseBasic.
	/// </summary>
	public bool? ContainPaginationHtmlElement { get; set; }

	public bool? ContainPaginationHtmlElementWithLinks { get; set; }

	public bool? ContainPaginationCanonical { get; set; }

	public HeadAnalyserResults HeadAnalyserResults { get; set; }

	public ImageElementAnalyserResults ImageAnalyserResults { get; set; }

	public TextAnalyserResults TextAnalyserResults { get; set; }

	public TextExtractorResults TextExtractorResults { get; set; }

	public DuplicateContentHashes DuplicateContentHashes { get; set; }

	public Analysers.SpellChecker.SpellingCheckerResult SpellCheckResults { get; set; }

	public ReadabilityAnalyserResults ReadabilityAnalyserResults { get; set; }

	/// <summary>
	/// First distinct code matched in the raw source; Count counts distinct codes, Second holds the
	/// next.
	/// </summary>
	public string GoogleAnalyticsCode { get; set; }

	public int GoogleAnalyticsCodeCount { get; set; }

	public string GoogleAnalyticsCodeSecond { get; set; }

	public string GoogleTagManagerCode { get; set; }

	public int GoogleTagManagerCodeCount { get; set; }

	public string GoogleTagManagerCodeSecond { get; set; }
}
