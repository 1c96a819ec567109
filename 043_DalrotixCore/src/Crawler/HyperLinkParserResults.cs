/*
 * Carries an HtmlLinks value and a list of ParsedUri together as two settable properties.
 */
using System.Collections.Generic;
using Dalrotix.Core.WebsiteAuditor.Links;

namespace Dalrotix.Core.Crawler
{
    class HyperLinkParserResults
    {
        public HtmlLinks HtmlLinks { get; set; }

        public List<ParsedUri> ParsedUris { get; set; }
    }
}
