/*
 * Bundles the collaborators a crawler process is built with into one mutable object; every
 * property is a plain auto-property with no default or check, so any left unset stays null.
 */
using Dalrotix.Configuration;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Crawler.RateLimiting.Integration;
using Dalrotix.Core.Robots;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    public sealed class CrawlerProcessOptions
    {
        public Settings Settings { get; set; }

        public CrawlContext CrawlContext { get; set; }

        public UriCache UriCache { get; set; }

        public IWebsiteAuditorConfiguration WebsiteAuditorConfiguration { get; set; }

        public SchedulerRobotsDotText SchedulerRobotsDotText { get; set; }
        
        public Serilog.ILogger Logger { get; set; }
        
        public IWebsiteAuditPageScheduler WebsiteAuditPageScheduler { get; set; }
        
        public HtmlLinkParser HtmlLinkParser { get; set; }
        
        public SubdomainDecisionMaker SubdomainDecisionMaker { get; set; }
        
        /// <summary>
        /// The property name drops the Host suffix of its type, so search for it as
        /// RateLimitRecovery.
        /// </summary>
        public RateLimitRecoveryHost RateLimitRecovery { get; set; }
    }
}
