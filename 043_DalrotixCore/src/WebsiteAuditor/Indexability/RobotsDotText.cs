/*
 * Wraps the parsed robots.txt of one site root and answers crawl questions for URLs. The
 * constructor reduces the root to scheme and authority and creates a Robots parser only when
 * content is non-empty. Without a parser, the checks answer permissively: allowed, indexable, zero
 * crawl delay and null sitemaps. URL checks treat any URL on another authority as allowed, and
 * hand the parser only the path and query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Common;
using Dalrotix.Common.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Utilities;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    internal class RobotsDotText : IRobotsDotText
    {
        private readonly Uri _rootUri;

        /// <summary>
        /// Publicly settable, so the null checks below also cover a parser cleared from outside.
        /// </summary>
        public IRobotsParser Parser { get; set; }

        public bool Loaded { get; set; }

        public RobotsDotText(Uri rootUri, string content)
        {
            if (rootUri == null)
            {
                throw new ArgumentNullException("rootUri");
            }

            _rootUri = UriUtilities.Create(rootUri.Scheme + "://" + rootUri.Authority);

            // Empty or null content leaves Parser null rather than loading an empty rule set.
            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            Load(_rootUri, content);
        }

        /// <summary>
        /// Gets the crawl delay for specified user agent.
        /// </summary>
        /// <param name="userAgentString">User agent to check for rules.</param>
        /// <returns></returns>
        public int GetCrawlDelay(string userAgentString)
        {
            if (Parser == null)
            {
                return 0;
            }

            return (int)Parser.CrawlDelay(userAgentString);
        }

        public void RemovePath(string path)
        {
            // Unlike the other members this has no null check, so it needs a loaded parser, as
            // RobotsDotTextFinder has after constructing with content.
            Parser.RemovePath(path);
        }

        public bool IsUrlAllowed(string url, string userAgentString)
        {
            if (Parser == null)
            {
                return true;
            }

            var uri = UriUtilities.Create(url);

            // Authority includes the port, so example.com:8080 and example.com differ and the URL
            // counts as allowed.
            if (_rootUri.Authority != uri.Authority)
            {
                return true;
            }

            var relativeUrl = uri.PathAndQuery;

            return Parser.IsPathAllowed(userAgentString, relativeUrl);
        }

        public bool IsUrlIndexable(string url, string userAgentString, out string ruleUsed)
        {
            // Assigned first so the out value is defined on the early permissive returns too.
            ruleUsed = string.Empty;

            if (Parser == null)
            {
                return true;
            }

            var uri = UriUtilities.Create(url);

            if (_rootUri.Authority != uri.Authority)
            {
                return true;
            }

            var relativeUrl = uri.PathAndQuery;

            return Parser.IsPathIndexable(userAgentString, relativeUrl, out ruleUsed);
        }

        public bool IsUrlAllowed(string url, string userAgentString, out string ruleUsed)
        {
            ruleUsed = string.Empty;

            if (Parser == null)
            {
                return true;
            }

            var uri = UriUtilities.Create(url);

            if (_rootUri.Authority != uri.Authority)
            {
                return true;
            }

            var relativeUrl = uri.PathAndQuery;

            return Parser.IsPathAllowed(userAgentString, relativeUrl, out ruleUsed);
        }

        /// <summary>
        /// Checks is user agent allowed to crawl the site
        /// </summary>
        /// <param name="userAgentString">User agent.</param>
        /// <returns></returns>
        public bool IsUserAgentAllowed(string userAgentString)
        {
            if (Parser == null)
            {
                return true;
            }

            return Parser.IsPathAllowed(userAgentString, _rootUri.ToFullUrl());
        }

        private void Load(Uri rootUri, string content)
        {
            Parser = new Robots(content);
        }

        /// <summary>
        /// Gets the urls of the sitemaps referenced in robots.txt
        /// </summary>
        /// <returns>
        /// Returns list of sitemap urls, or null when there are none
        /// </returns>
        public List<string> Sitemaps()
        {
            if (Parser == null)
            {
                return null;
            }

            // Relies on Parser being the Robots instance that Load creates; Sitemaps is only
            // available on that type.
            var robots = Parser as Robots;

            var sitemaps = robots.Sitemaps;

            // No sitemaps gives null rather than an empty list, matching the no-parser case.
            if (sitemaps == null || sitemaps.Count == 0)
            {
                return null;
            }

            // Entries whose URL failed to parse have a null Url and are dropped; the rest become
            // trimmed full URL strings.
            var allSitemapUrls = sitemaps
                .Where(s => s.Url != null)
                .Select(s => s.Url.ToFullUrl().Trim());

            return allSitemapUrls.ToList();
        }
    }
}
