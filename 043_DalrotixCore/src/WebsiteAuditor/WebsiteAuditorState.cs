/*
 * Captures the progress of an audit of one URL: completion, outcome counters, start and end times,
 * time taken and a CrawledLog.
 */
namespace Dalrotix.Core.WebsiteAuditor
{
    using System;
    using Dalrotix.Core.Crawler;

    public class WebsiteAuditorState
    {
        public string Url { get; set; }

        public decimal Completion { get; set; }
        public int Crawled { get; set; }
        public int Scheduled { get; set; }
        public int Success { get; set; }
        public int Disallowed { get; set; }
        public int Errored { get; set; }
        public int Redirected { get; set; }
        public int NotFound { get; set; }
        public int Forbidden { get; set; }

        /// <summary>
        /// TimeTaken is stored on its own, so nothing here keeps it equal to Ended minus Started.
        /// </summary>
        public TimeSpan TimeTaken { get; set; }
        public DateTime Started { get; set; }
        public DateTime Ended { get; set; }

        public CrawledLog CrawledLog { get; set; }
    }
}
