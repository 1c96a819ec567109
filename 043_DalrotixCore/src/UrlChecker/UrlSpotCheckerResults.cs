/*
 * Shapes the output of a single-URL spot check: the response and rendered HTML, the response
 * headers, hints and scores, detected applications, screenshots, parsed scripts and stylesheets,
 * the links found and the page resources. Each resource is described by a UrlSpotCheckerResource,
 * whose booleans flag its kind and whether it is disallowed.
 */
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.Wappalyzer;
using System.Collections.Generic;

namespace Dalrotix.Core.UrlChecker
{

    public sealed class UrlSpotCheckerResource
    {
        public string Url { get; set; }

        public long UrlHash { get; set; }

        public string SourceName { get; set; }
        
        public bool Chrome { get; set; }

        public bool JavaScript { get; set; }

        public bool StyleSheet { get; set; }

        public bool IsImage { get; set; }
        
        public bool Font { get; set; }

        public bool Misc { get; set; }

        public bool Disallowed { get; set; }
    }

    public class UrlSpotCheckerResults
    {
        public object UrlResource { get; set; }
        
        public string RenderedHtml { get; set; }

        public string ResponseHtml { get; set; }

        public Dictionary<string, string> Headers { get; set; }

        public SectionHintsResponse SectionHintsResponse { get; set; }

        public HintScoreResults ScoreResults { get; set; }

        public string Error { get; set; }

        public List<WappalyzerApplication> Applications { get; set; }

        public ChromeScreenCaptures ScreenCaptures { get; set; }

        public ICollection<ParsedScript> ParsedScripts { get; set; }

        public ICollection<ParsedStyleSheet> ParsedStyleSheets { get; set; }

        public string CheckId { get; set; }

        /// <summary>
        /// Links found on the corresponding url.
        /// </summary>
        public List<UrlCheckerLink> Links { get; set; }

        public List<UrlSpotCheckerResource> Resources { get; set; }

        /// <summary>
        /// Only Headers, Applications and ScreenCaptures start out non-null. Every other collection
        /// and field stays null until it is assigned.
        /// </summary>
        public UrlSpotCheckerResults()
        {
            // Ordinal comparison keeps header names that differ only in case as separate keys.
            this.Headers = new Dictionary<string, string>(StringComparer.Ordinal);
            this.Applications = new List<WappalyzerApplication>();
            this.ScreenCaptures = new ChromeScreenCaptures();
        }
    }
}
