/*
 * Extracts PageData either asynchronously from a raw HTTP response or from parsed HTML documents
 * plus headers.
 */
using System.Net.Http;
using Dalrotix.Core.Html;

namespace Dalrotix.Core.Crawler;

public interface IWebContentExtractor
{
	Task<PageData> GetContent(HttpResponseMessage response);

	PageData GetContent(IPageHtmlDocuments pageHtmlDocuments, System.Collections.Specialized.NameValueCollection headers);
}
