/*
 * Extracts links from a crawled page: all URIs as one result object, plus separate sequences of
 * hreflang, AMP and resource URIs.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Crawler
{
    internal interface IHyperLinkParser
    {
        HyperLinkParserResults GetAllUris(CrawledPage crawledPage);

        IEnumerable<ParsedUri> GetHreflangUris(CrawledPage crawledPage);

        IEnumerable<ParsedUri> GetAmpUris(CrawledPage crawledPage);

        IEnumerable<ParsedUri> GetResourceUris(CrawledPage crawledPage);
    }
}
