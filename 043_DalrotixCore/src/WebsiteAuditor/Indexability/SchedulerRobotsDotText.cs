/*
 * Decides whether a crawler may fetch a URL by finding a robots.txt parser for the URL's host and
 * asking it about the path and query. Parsers are cached in a concurrent dictionary keyed by host,
 * which the constructor seeds with the root host. The configuration-aware overload adds entries
 * for internal hosts the first time it sees them, then hands off to the string overload. A host
 * with no entry, or an entry without a parser, is treated as fully allowed.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor.Indexability.Commands;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    internal class SchedulerRobotsDotText
    {
        /// <summary>
        /// Keys come from Uri.Host, so each subdomain gets its own entry and the port or scheme
        /// plays no part in the key.
        /// </summary>
        public ConcurrentDictionary<string, IRobotsDotText> SubdomainRobots { get; set; }

        public SchedulerRobotsDotText(IRobotsDotText robotsDotText, Uri rootUri)
        {
            SubdomainRobots = new ConcurrentDictionary<string, IRobotsDotText>();
            SubdomainRobots.TryAdd(rootUri.Host, robotsDotText);
        }

        public bool IsUrlAllowed(string url, string userAgentString)
        {
            Uri uri = UriUtilities.Create(url);
            IRobotsDotText subdomainRobots = null;
            if (SubdomainRobots.ContainsKey(uri.Host))
            {
                subdomainRobots = SubdomainRobots[uri.Host];
            }

            // Example: a URL with path and query /a?b=1 is looked up under its host, and that
            // parser is asked about "/a?b=1"; if there is no entry, the URL is allowed.
            return subdomainRobots?.Parser == null || subdomainRobots.Parser.IsPathAllowed(userAgentString, uri.PathAndQuery);
        }

        public bool IsUrlAllowed(Uri uri, 
            IWebsiteAuditorConfiguration configuration, 
            string userAgentString, 
            bool isInternal, 
            out string ruleUsed)
        {
            // Only internal hosts with no cached entry trigger a fetch; external hosts go straight
            // to the lookup and, having no entry, are allowed.
            if (InternalHelper.IsInternal(configuration, uri, out var isInternalHost) && isInternalHost &&
                !SubdomainRobots.ContainsKey(uri.Host))
            {
                var finder = new RobotsDotTextFinder();
                IRobotsDotText robotsDotText;
                // Find puts its own redirect settings on the shared configuration and restores the
                // saved ones after; the lock keeps another thread from saving the temporary values.
                lock (configuration)
                {
                    robotsDotText = finder.Find(uri, configuration);
                }
                // A null result is not cached, so a later call for the same host fetches again. If
                // two threads fetch the same host at once, TryAdd keeps the first entry.
                if (robotsDotText != null)
                {
                    SubdomainRobots.TryAdd(uri.Host, robotsDotText);
                }
            }

            return IsUrlAllowed(uri.ToFullUrl(), userAgentString, out ruleUsed);
        }

        public bool IsUrlAllowed(string url, string userAgentString, out string ruleUsed)
        {
            // ruleUsed stays empty whenever no parser is consulted.
            ruleUsed = string.Empty;

            Uri uri = UriUtilities.Create(url);
            IRobotsDotText subdomainRobots = null;
            if (SubdomainRobots.ContainsKey(uri.Host))
            {
                subdomainRobots = SubdomainRobots[uri.Host];
            }

            return subdomainRobots?.Parser == null || 
                   subdomainRobots.Parser.IsPathAllowed(userAgentString, uri.PathAndQuery, out ruleUsed);
        }

        internal void Save(IProcessDatabaseSession processDatabaseSession, long websiteAuditCrawlId)
        {
            processDatabaseSession.Execute(new DeleteRobotsTxtCommand());
            var robotsTxts = new List<RobotsTxt>();
            foreach (var key in SubdomainRobots.Keys)
            {
                SubdomainRobots.TryGetValue(key, out var robots);
                if (robots != null)
                {
                    var robotsTxt = new RobotsTxt
                    {
                        Host = key,
                        WebsiteAuditCrawlId = websiteAuditCrawlId
                    };
                    // Raw text is stored only for parsers of the Robots type; other hosts still
                    // get a row with just the host and crawl id.
                    if (robots.Parser is RobotsExclusionProtocol.Robots robots1)
                        robotsTxt.Text = robots1.Raw;

                    robotsTxts.Add(robotsTxt);
                }
            }

            processDatabaseSession.Execute(new InsertRobotsTxtCommand(robotsTxts));
        }
    }
}
