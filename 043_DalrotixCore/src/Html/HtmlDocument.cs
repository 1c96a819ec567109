/*
 * Holds a page's HTML as received in the response and, optionally, after rendering. RenderedHtml
 * and Html both fall back to ResponseHtml when no rendered HTML has been set.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor.HtmlData;

namespace Dalrotix.Core.Html;

public sealed class HtmlDocument
{
	private string _renderedHtml;

	public string RenderedHtml
	{
		get => _renderedHtml.IsNotNullOrEmpty() ? _renderedHtml : ResponseHtml;
		set => _renderedHtml = value;
	}

	public string ResponseHtml { get; set; }

	public string HtmlDiff { get; set; }

	public string Html => this.RenderedHtml.IsNotNullOrEmpty() ? this.RenderedHtml : this.ResponseHtml;

	public HtmlDocument()
	{
	}

	public HtmlDocument(Dalrotix.Core.WebsiteAuditor.HtmlData.Html html)
	{
		this.RenderedHtml = html.RenderedHtml;
		this.ResponseHtml = html.ResponseHtml;
	}
}
