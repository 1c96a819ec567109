/*
 * Holds one summary row per host and hreflang label. Each row has the label's language and region
 * and integer tallies of URLs, valid and invalid labels, and issue categories such as missing
 * return tags, redirects, broken targets, relative URLs and duplicates.
 */
namespace Dalrotix.Core.WebsiteAuditor.International.Models
{
    public class HreflangCountItem
    {
        public string Host { get; set; }
        public string Hreflang { get; set; }

        public string Language { get; set; }
        public string Region { get; set; }
        
        public int Urls { get; set; }
        public int Valid { get; set; }
        public int Invalid { get; set; }
        
        /// <summary>
        /// These issue tallies are separate settable counters; nothing in this type keeps them
        /// consistent with Urls, Valid or Invalid.
        /// </summary>
        public int SelfReferenced { get; set; }
        public int NotSelfReferenced { get; set; }
        public int NoReturnTag { get; set; }
        public int Redirected { get; set; }
        public int Broken { get; set; }
        public int RelativeUrls { get; set; }
        public int ContainsDuplicates { get; set; }
        public int Missing { get; set; }
    }
}
