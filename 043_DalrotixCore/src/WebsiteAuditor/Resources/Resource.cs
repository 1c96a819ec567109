/*
 * Holds what is recorded about one resource referenced by a crawled URL: its identity and parent
 * link, source and type flags, image geometry, byte and timing savings, and caching and protocol
 * facts. Properties carrying ReportColumn supply a display label and the Resources group for
 * reports. Most of them are scoped to internal URLs, while the crawler-only ones carry
 * AuditTypeScope instead. UrlHash and ParentUrlHash are the keys the missing-alt-text query joins
 * against UrlResource to recover the image and page URLs.
 */
using Dalrotix.Core.Chrome;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Reporting;
using System.Text.Json.Serialization;
using Dalrotix.Common.Data;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.WebsiteAuditor.Resources;

/// <summary>
/// This is a plain mutable class with no logic, and its nullable value properties keep an absent
/// value distinct from zero or false.
/// </summary>
public class Resource
{
    /// <summary>
    /// Written to JSON through LongToStringConverter rather than as a bare number; ParentUrlHash
    /// below uses the same converter.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }

    public string Url { get; set; }

    /// <summary>
    /// Hash of the page that references this resource; the alt-text query joins it to
    /// UrlResource.UrlHash to read that page's URL.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long ParentUrlHash { get; set; }

    /// <summary>
    /// Nullable, so a row may have no source; the alt-text query keeps only rows whose Source
    /// column is 3, 4 or 40.
    /// </summary>
    public UriSource? Source { get; set; }

    public string ContentType { get; set; }

    public bool InSource { get; set; }

    public bool IsInternal { get; set; }

    [ReportColumn(Display = "Scaled Image", Group = ReportColumnGroup.Resources, 
        Scope = new[] { ReportUrlScope.Internal })]
    public bool? IsScaledImage { get; set; }

    public bool? IsProtocolRelative { get; set; }

    /// <summary>
    /// The missing-alt-text query filters on this column being 1, returning only rows with the flag
    /// set.
    /// </summary>
    [ReportColumn(Display = "Missing Alt Text", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public bool? MissingAltText { get; set; }

    [ReportColumn(Display = "Alt Text", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public string AltText { get; set; }

    /// <summary>
    /// ClientWidth/ClientHeight, NaturalWidth/NaturalHeight, DisplayWidth/DisplayHeight and
    /// AttributeWidth/AttributeHeight are separate width-height pairs. Each property is nullable on
    /// its own, so one side of a pair can be set while the other is null.
    /// </summary>
    [ReportColumn(Display = "Client Width", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public int? ClientWidth { get; set; }

    [ReportColumn(Display = "Client Height", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public int? ClientHeight { get; set; }

    [ReportColumn(Display = "Natural Width", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public int? NaturalWidth { get; set; }

    [ReportColumn(Display = "Natural Height", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public int? NaturalHeight { get; set; }

    [ReportColumn(Display = "Is OffScreen", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public bool? IsOffScreen { get; set; }

    [ReportColumn(Display = "Is Hidden", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public bool? IsHidden { get; set; }

    [ReportColumn(Display = "Display Width", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public int? DisplayWidth { get; set; }

    [ReportColumn(Display = "Display Height", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public int? DisplayHeight { get; set; }

    /// <summary>
    /// Has no ReportColumn attribute, unlike the dimension properties around it, so it gets no
    /// report label here.
    /// </summary>
    public bool? MissingDimensions { get; set; }

    [ReportColumn(Display = "Attribute Width", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public int? AttributeWidth { get; set; }

    [ReportColumn(Display = "Attribute Height", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public int? AttributeHeight { get; set; }

    [ReportColumn(Display = "Defer OffScreen", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public bool? DeferOffScreen { get; set; }

    [ReportColumn(Display = "Is Picture", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public bool? IsPicture { get; set; }

    [ReportColumn(Display = "Is CSS", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public bool? IsCss { get; set; }

    [ReportColumn(Display = "Total Pixels", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public double? TotalPixels { get; set; }

    [ReportColumn(Display = "Visible Pixels", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public double? VisiblePixels { get; set; }

    /// <summary>
    /// Carries no ReportColumn attribute, so unlike the pixel counts above it has no report label.
    /// </summary>
    public double? WastedRatio { get; set; }

    /// <summary>
    /// One of two columns in this class with a DefaultExportValue, set to None; CacheControl uses
    /// lowercase none.
    /// </summary>
    [ReportColumn(Display = "Lazy Loading", Group = ReportColumnGroup.Resources, DefaultExportValue = "None",
        Scope = new[] { ReportUrlScope.Internal })]
    public string Loading { get; set; }


    /// <summary>
    /// The label says kB, but the type is a plain decimal and nothing in this class converts it;
    /// the byte-valued properties lower down are longs labelled in bytes.
    /// </summary>
    [ReportColumn(Display = "Total Size (kB)", Group = ReportColumnGroup.Resources,
         Scope = new[] { ReportUrlScope.Internal })]
    public decimal? TotalBytes { get; set; }

    [ReportColumn(Display = "Compressed Size (kB)", Group = ReportColumnGroup.Resources,
         Scope = new[] { ReportUrlScope.Internal })]
    public decimal? EncodedBytes { get; set; }

    [ReportColumn(Display = "Wasted Coverage Size (kB)", Group = ReportColumnGroup.Resources,
         Scope = new[] { ReportUrlScope.Internal })]
    public decimal? WastedBytes { get; set; }

    /// <summary>
    /// WastedPercentage is a separately stored value; nothing here derives it from WastedBytes and
    /// TotalBytes.
    /// </summary>
    [ReportColumn(Display = "Wasted Coverage Percentage", Group = ReportColumnGroup.Resources,
         Scope = new[] { ReportUrlScope.Internal })]
    public decimal? WastedPercentage { get; set; }

    [ReportColumn(Display = "Next-Gen Format (kB)", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public decimal? NextGenFormatSaving { get; set; }

    [ReportColumn(Display = "Efficient Animated Content Savings (kB)", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public decimal? EfficientAnimatedContentSavings { get; set; }

    [ReportColumn(Display = "Encoding Image Saving (kB)", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public decimal? EncodingImageSaving { get; set; }

    /// <summary>
    /// A double labelled in milliseconds, unlike the decimal kB savings above it.
    /// </summary>
    [ReportColumn(Display = "Potential Render Blocking Savings (ms)", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public double? PotentialRenderBlockingSavings { get; set; }
        
    // ReSharper disable once InconsistentNaming
    [ReportColumn(Display = "Passed @font-face display URLs", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public int? PassedFontDisplayUrls { get; set; }

    // ReSharper disable once InconsistentNaming
    [ReportColumn(Display = "Failed @font-face display URLs", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public int? FailedFontDisplayUrls { get; set; }

    /// <summary>
    /// From here, the crawler properties drop the Internal Scope and carry AuditTypeScope.Crawler
    /// instead. HttpProtocol through UnminifiedWastedBytes follow the same pattern, while
    /// CachePolicy, CacheControl and Downloaded keep the Internal scope.
    /// </summary>
    [ReportColumn(Display = "Font Display Wasted (ms)", Group = ReportColumnGroup.Resources)]
    [AuditTypeScope(AuditTypeScope.Crawler)]
    public double? FontDisplayWastedMs { get; set; }

    [ReportColumn(Display = "Legacy JavaScript Wasted Bytes", Group = ReportColumnGroup.Resources)]
    [AuditTypeScope(AuditTypeScope.Crawler)]
    public long? LegacyJavaScriptWastedBytes { get; set; }

    [ReportColumn(Display = "Legacy JavaScript Signals", Group = ReportColumnGroup.Resources)]
    [AuditTypeScope(AuditTypeScope.Crawler)]
    public string LegacyJavaScriptSignals { get; set; }

    /// <summary>
    /// Reported under the Expires Date label while the property is an int named CachePolicy, so
    /// search by label and by name separately when tracing it.
    /// </summary>
    [ReportColumn(Display = "Expires Date", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public int? CachePolicy { get; set; }

    [ReportColumn(Display = "Cache Control", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal }, DefaultExportValue = "none")]
    public string CacheControl { get; set; }

    [ReportColumn(Display = "Downloaded", Group = ReportColumnGroup.Resources,
        Scope = new[] { ReportUrlScope.Internal })]
    public bool? Downloaded { get; set; }

    /// <summary>
    /// Stored as an int; NotOnModernHttp below is a separate flag and is not computed from it here.
    /// </summary>
    [ReportColumn(Display = "HTTP Protocol Version", Group = ReportColumnGroup.Resources)]
    [AuditTypeScope(AuditTypeScope.Crawler)]
    public int? HttpProtocol { get; set; }

    [ReportColumn(Display = "Not on Modern HTTP", Group = ReportColumnGroup.Resources)]
    [AuditTypeScope(AuditTypeScope.Crawler)]
    public bool? NotOnModernHttp { get; set; }

    [ReportColumn(Display = "Inefficient Cache Policy", Group = ReportColumnGroup.Resources)]
    [AuditTypeScope(AuditTypeScope.Crawler)]
    public bool? InefficientCachePolicy { get; set; }

    /// <summary>
    /// Bytes as a long, unlike the decimal kB columns earlier in the class.
    /// </summary>
    [ReportColumn(Display = "Cache Wasted Bytes", Group = ReportColumnGroup.Resources)]
    [AuditTypeScope(AuditTypeScope.Crawler)]
    public long? CacheWastedBytes { get; set; }

    [ReportColumn(Display = "Image Delivery Saving (bytes)", Group = ReportColumnGroup.Resources)]
    [AuditTypeScope(AuditTypeScope.Crawler)]
    public long? ImageDeliverySavingBytes { get; set; }

    [ReportColumn(Display = "Responsive Size Saving (bytes)", Group = ReportColumnGroup.Resources)]
    [AuditTypeScope(AuditTypeScope.Crawler)]
    public long? ResponsiveSizeSavingBytes { get; set; }

    [ReportColumn(Display = "Unminified Wasted Bytes", Group = ReportColumnGroup.Resources)]
    [AuditTypeScope(AuditTypeScope.Crawler)]
    public long? UnminifiedWastedBytes { get; set; }

    /// <summary>
    /// Nested image data with no ReportColumn attribute; unlike ChromeRequestEntry, it is not
    /// marked MigrationIgnore.
    /// </summary>
    public ChromeImage Image { get; set; }

    /// <summary>
    /// MigrationIgnore is the only attribute on this property, and it is the only property in the
    /// class carrying one.
    /// </summary>
    [MigrationIgnore]
    public EntryItem ChromeRequestEntry { get; set; }
}
