/*
 * Describes one URI found on a page: where it came from and how it was referenced in the markup.
 */
using Dalrotix.Core.Migrations;
using System;

namespace Dalrotix.Core.Crawler
{
    class ParsedUri
    {
          public Uri Uri { get; set; }
          public UriSource Source { get; set; }
          public bool IsNofollow { get; set; }
          public string ExpectedLanguage { get; set; }
          public bool AlreadyDownloaded { get; set; }
          public bool InHead { get; set; }
          public bool IsAsync { get; set; }
          public bool IsDeferred { get; set; }
          public bool IsPreload { get; set; }
          public bool IsPerconnect { get; set; }
          public bool IsPrint { get; set; }
          public bool IsProtocolRelative { get; set; }          
          public string Text { get; set; }

        /// <summary>
        /// Marked with the migrations Ignore attribute, unlike the other properties.
        /// </summary>
        [Ignore]
          public bool DontCrawl { get; set; }

        public override string ToString()
        {
            return Uri.ToString() + IsNofollow.ToString() + InHead.ToString() + IsAsync.ToString() + IsDeferred.ToString() + IsPrint.ToString() + IsProtocolRelative.ToString() + Text;
        }
    }
}
