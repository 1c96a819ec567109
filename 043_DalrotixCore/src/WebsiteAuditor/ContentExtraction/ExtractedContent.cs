/*
 * Holds one piece of extracted content: an Id, the UrlHash it belongs to, an Index and a string
 * Value.
 */
using System;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.ContentExtraction
{
    internal class ExtractedContent
    {
        public long Id { get; set; }

        public long UrlHash { get; set; }

        public int Index { get; set; }

        public string Value { get; set; }
    }
}
