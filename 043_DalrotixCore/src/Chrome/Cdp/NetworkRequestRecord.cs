/*
 * Holds what is gathered about one network exchange: request and response data, timings,
 * priorities and redirect details. Every value is nullable, so an unset part stays apart from a
 * zero. Setters are internal, and Reset empties the exchange data so a reused pooled instance
 * carries nothing from its last request. The duration properties are worked out from the UTC
 * stamps.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Chrome.Cdp;

/// <summary>
/// A pooled record of one CDP network exchange (request + response).
/// </summary>
public sealed class NetworkRequestRecord : IPoolable<NetworkRequestRecord>
{
    /// <summary>
    /// IsFirstLease and IsCheckedOut are left out of JSON output, and Reset does not touch them.
    /// </summary>
    [JsonIgnore ]
    public bool IsFirstLease { get; set; }

    [JsonIgnore]
    public bool IsCheckedOut { get; set; }

    public string? RequestId { get; internal set; }

    public string? Url { get; internal set; }

    public bool? IsDocumentRequest { get; internal set; }

    public string? ResourceType { get; internal set; }

    public int? StatusCode { get; internal set; }

    public string? Initiator { get; internal set; }

    public string? InitiatorUrl { get; internal set; }

    public string? MimeType { get; internal set; }

    public string? Method { get; internal set; }

    public IDictionary<string, string>? RequestHeaders { get; internal set; }

    public IDictionary<string, string>? ResponseHeaders { get; internal set; }

    public DateTime? RequestWillBeSentUtc { get; internal set; }

    public DateTime? ResponseReceivedUtc { get; internal set; }

    public DateTime? LoadingFinishedUtc { get; internal set; }

    public DateTime? LoadingFailedUtc { get; internal set; }

    public string? BlockedReason { get; internal set; }

    // A block at the inspector is the crawler's own doing, not Chrome's.
    public bool IsBlockedByCrawler =>
        string.Equals(BlockedReason, "inspector", StringComparison.Ordinal);

    public long? EncodedDataLength { get; internal set; }

    public long? TransferSize { get; internal set; }

    /// <summary>
    /// These timing values are stored as given, and no property here derives anything from them.
    /// </summary>
    public double? RequestTime { get; internal set; }
    public double? DnsStart { get; internal set; }
    public double? DnsEnd { get; internal set; }
    public double? ConnectStart { get; internal set; }
    public double? ConnectEnd { get; internal set; }
    public double? SslStart { get; internal set; }
    public double? SslEnd { get; internal set; }
    public double? ReceiveHeadersStart { get; internal set; }
    public double? ReceiveHeadersEnd { get; internal set; }
    public double? SendStart { get; internal set; }
    public double? SendEnd { get; internal set; }

    public double? RequestStartMs { get; internal set; }

    /// <summary>
    /// The end time is LoadingFinishedUtc, or LoadingFailedUtc when the load never finished. The
    /// result is null if the start or both ends are missing. Example: sent at 10:00:00.000 and
    /// finished at 10:00:00.250 gives 250.
    /// </summary>
    public double? TotalDurationMs =>
        RequestWillBeSentUtc is null || (LoadingFinishedUtc ?? LoadingFailedUtc) is null
            ? null
            : ((LoadingFinishedUtc ?? LoadingFailedUtc)!.Value - RequestWillBeSentUtc.Value).TotalMilliseconds;

    /// <summary>
    /// Runs from the request being sent to the response arriving. Sent at .000 with the response at
    /// .080 gives 80, and it is null if either stamp is missing.
    /// </summary>
    public double? TimeToHeadersMs =>
        RequestWillBeSentUtc is null || ResponseReceivedUtc is null
            ? null
            : (ResponseReceivedUtc.Value - RequestWillBeSentUtc.Value).TotalMilliseconds;

    /// <summary>
    /// A case-insensitive prefix check, so "image/webp" and "IMAGE/PNG" both count, while a null or
    /// empty MimeType gives false.
    /// </summary>
    public bool IsImage =>
        !string.IsNullOrEmpty(MimeType) && MimeType.StartsWith("image", StringComparison.OrdinalIgnoreCase);

    public void Reset()
    {
        RequestId = null;
        Url = null;
        IsDocumentRequest = null;
        ResourceType = null;
        StatusCode = null;
        Initiator = null;
        InitiatorUrl = null;
        MimeType = null;
        Method = null;
        // The header dictionaries are cleared, not set to null, so the same instances stay
        // attached to the record for its next use.
        RequestHeaders?.Clear();
        ResponseHeaders?.Clear();
        RequestWillBeSentUtc = null;
        ResponseReceivedUtc = null;
        LoadingFinishedUtc = null;
        LoadingFailedUtc = null;
        BlockedReason = null;
        EncodedDataLength = null;
        TransferSize = null;
        SendStart = null;
        SendEnd = null;
        RequestTime = null;
        DnsStart = null;
        DnsEnd = null;
        ConnectStart = null;
        ConnectEnd = null;
        SslStart = null;
        SslEnd = null;
        ReceiveHeadersStart = null;
        ReceiveHeadersEnd = null;
        RequestStartMs = null;
        RedirectUrl = null;
        RedirectType = null;
        Protocol = null;
        IsLinkPreload = null;
        InitialPriority = null;
        FinalPriority = null;
        RenderBlockingBehavior = null;
        FrameId = null;
        InitiatorStackTopUrl = null;
        RequestWillBeSentTimestamp = null;
        LoadingFinishedTimestamp = null;
    }

    public string? RedirectUrl { get; internal set; }

    public RedirectType? RedirectType { get; internal set; }

    public string? Protocol { get; internal set; }

    public bool? IsLinkPreload { get; internal set; }

    public string? InitialPriority { get; internal set; }
    public string? FinalPriority { get; internal set; }
    public string? RenderBlockingBehavior { get; internal set; }

    public string? FrameId { get; internal set; }

    public string? InitiatorStackTopUrl { get; internal set; }

    /// <summary>
    /// These raw timestamps sit beside the UTC DateTimes, but the duration properties use only the
    /// DateTime values.
    /// </summary>
    public double? RequestWillBeSentTimestamp { get; internal set; }

    public double? LoadingFinishedTimestamp { get; internal set; }
}
