/*
 * Accumulated inlink counters for one target href, keyed by HrefHash; the in-memory scheduler
 * loads these from the LinkStats table and increments them as links arrive.
 */
using System.Text.Json.Serialization;
using Dalrotix.Common.Data;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching;

public sealed class LinkStats
{
    /// <summary>
    /// The hash uses LongToStringConverter when serialized to JSON.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long HrefHash { get; set; }

    public long InternalInlinkCount { get; set; }

    public long InternalInlinkUrlCount { get; set; }
    
    public long InternalFollowInlinkCount { get; set; }

    public long InternalFollowedInlinkUrlCount { get; set; }

    public long InternalNofollowedInlinkUrlCount { get; set; }
    
    public long InternalNofollowInlinkCount { get; set; }

    public long InternalFollowContentInlinkCount { get; set; }

    public long InternalNofollowContentInlinkCount { get; set; }

    public long IncomingLinksAreMixOfFollowAndNofollow { get; set; }

    public long FollowInlinksWithNonDescriptiveText { get; set; }

    public long JavaScriptLinkCount { get; set; }

    /// <summary>
    /// Marks an entry changed since the last GetNewLinksFound; it carries MigrationIgnore and is
    /// not part of the stored counters.
    /// </summary>
    [MigrationIgnore] 
    public bool Updated { get; set; }
}
