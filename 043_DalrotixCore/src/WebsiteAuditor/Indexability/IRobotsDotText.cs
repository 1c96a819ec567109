/*
 * Answers robots rules for a site: crawl delay, whether a URL or user agent is allowed,
 * indexability, sitemap list, and path removal. Parser holds a settable IRobotsParser. The out
 * ruleUsed overloads also report which rule decided the answer.
 */
using Dalrotix.Common;
using Dalrotix.Common.Configuration;
using Dalrotix.Common.Extensions;
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    internal interface IRobotsDotText
    {
        IRobotsParser Parser { get; set; }

        /// <summary>
        /// Returns an int, while IRobotsParser.CrawlDelay returns a long.
        /// </summary>
        int GetCrawlDelay(string userAgentString);
        bool IsUrlAllowed(string url, string userAgentString);
        bool IsUrlAllowed(string url, string userAgentString, out string ruleUsed);
        bool IsUrlIndexable(string url, string userAgentString, out string ruleUsed);
        bool IsUserAgentAllowed(string userAgentString);
        List<string> Sitemaps();
        void RemovePath(string path);
    }
}
