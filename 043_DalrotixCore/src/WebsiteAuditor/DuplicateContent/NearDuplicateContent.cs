/*
 * Stores one near-duplicate link between two URLs of a crawl, with a hash and a similarity value.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent;

public class NearDuplicateContent
{
    public long Id { get; set; }

    public long WebsiteAuditCrawlId { get; set; }

    public long UrlId { get; set; }

    public long DuplicateUrlId { get; set; }

    /// <summary>
    /// The hash is serialized to JSON through LongToStringConverter. The near-duplicate export
    /// groups its SQL rows by this column.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long Hash{ get; set; }

    public int Similarity{ get; set; }
}
