/*
 * Row shape for listing website audits: identity, URL, name, crawl counts and size, last crawl
 * time, state flags, and settings in both raw serialized and typed form.
 */
using System;
using System.Text.Json.Serialization;
using Dalrotix.Core.WebsiteAuditor.Website;

namespace Dalrotix.Core.WebsiteAuditor
{
    public sealed class WebsiteAuditListItem
    {
        public long Id { get; set; }
        public long LatestWebsiteAuditCrawlId { get; set; }
        public string? Url { get; set; }
        public int NumberOfCrawls { get; set; }
        public long? DataSize { get; set; }
        public DateTime? LastCrawled { get; set; }

        public string? Name { get; set; }
        public bool Imported { get; set; }
        public bool IsFavorite { get; set; }
        public bool Scheduled { get; set; }
        public int RunningCrawls { get; set; }

        public string? SerializedSettings { get; set; }

        public WebsiteAuditCrawlListItemSettings? Settings { get; set; }

        /// <summary>
        /// Drops only the raw settings string, for example to keep it out of a response; the typed
        /// Settings is left as it is.
        /// </summary>
        public void EmptySerializedFields()
        {
            this.SerializedSettings = null;
        }
    }
}
