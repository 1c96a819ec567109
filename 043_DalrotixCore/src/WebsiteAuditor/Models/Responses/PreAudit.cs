/*
 * Data-only response holding one queued pre-audit record. It carries the record's id, license,
 * URL, IP address, queue and completion times and status, followed by third-party link and traffic
 * metrics, location fields and hosted-domain data.
 */
using System;
using Dalrotix.WebsiteAuditor.Abstractions;

namespace Dalrotix.Core.WebsiteAuditor.Models.Responses
{
    public class PreAudit
    {
        public long Id { get; set; }

        public long LicenseId { get; set; }

        public DateTime QueuedDate { get; set; }

        public string Url { get; set; }

        public string IpAddress { get; set; }

        /// <summary>
        /// Nullable, unlike QueuedDate, so a record can carry no completion time.
        /// </summary>
        public DateTime? CompletedDate { get; set; }

        public PreAuditQueueStatus Status { get; set; }

        /// <summary>
        /// Authority and spam scores are ints, while rank and trust values are decimals.
        /// </summary>
        public int MozDomainAuthority { get; set; }
        public int MozPageAuthority { get; set; }
        public decimal MozRank { get; set; }
        public decimal MozTrust { get; set; }
        public long MozLinks { get; set; }

        public string MajesticAccessToken { get; set; }
        public decimal MajesticTrustFlow { get; set; }
        public decimal MajesticCitationFlow { get; set; }
        public long MajesticLinks { get; set; }

        public int MozSpamScore { get; set; }

        public int SemRushKeywords { get; set; }
        public int SemRushCompetitors { get; set; }
        public int SemRushBrandedTraffic { get; set; }
        public int SemRushOrganicTraffic { get; set; }
        public int SemRushPaidTraffic { get; set; }

        public string Country { get; set; }
        public string CountryCode { get; set; }
        public string City { get; set; }
        public decimal Lat { get; set; }
        public decimal Lon { get; set; }
        public string Isp { get; set; }

        /// <summary>
        /// The count and the HostedDomains string are separate properties, and nothing in this
        /// class keeps them consistent.
        /// </summary>
        public int TotalHostedDomains { get; set; }
        public string HostedDomains { get; set; }
    }
}
