/*
 * Declares one part of the partial UrlResource class: the per-URL results for HTML structure, the
 * DOM, images, CSS and JavaScript. The class holds these results as nullable properties, so null
 * is a state of its own, apart from false or 0. Attributes on each property drive the rest of the
 * program. ReportColumn gives a column title, two grouping strings, a fallback value and the
 * ReportUrlScope values under which the column is shown. AuditTypeScope ties the property to an
 * audit type, and JsonConverter changes how System.Text.Json writes it.
 */
using Dalrotix.Core.Html;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor.HtmlData;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Json;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

public sealed partial class UrlResource
{
    /// <summary>
    /// Marked Obsolete, like most image, CSS and validation properties here, so any code that reads
    /// or writes it gets an obsolete warning. The ReportColumn and AuditTypeScope attributes still
    /// describe its report column.
    /// </summary>
    [System.Obsolete]
    [ReportColumn("No. Images Lazy Loaded", "Front-end", "Images", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Resources)]
    public int? LazyLoadedImages { get; set; }

    /// <summary>
    /// The only property in this part that lists both Internal and External scopes, so its column
    /// covers external URLs as well. The heading is in KiB, so a saving of 1536 bytes would read as
    /// 1.5.
    /// </summary>
    [ReportColumn("Compression Saving (KiB)", "Resources", "Images", 0, ReportUrlScope.Internal, ReportUrlScope.External)]
    [AuditTypeScope(AuditTypeScope.Resources)]
    public decimal? CompressedFileSizeSaving{ get; set; }

    [System.Obsolete]
    [ReportColumn("Contains Empty Images", "Front-end", "Images", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Resources)]
    public bool? ContainsEmptyImages { get; set; }

    [System.Obsolete]
    [ReportColumn("No. Scaled Images", "Front-end", "Images", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public int? ScaledImageCount { get; set; }

    [System.Obsolete]
    [ReportColumn("No. Hidden Images", "Front-end", "Images", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public int? HiddenImageCount { get; set; }

    [System.Obsolete]
    [ReportColumn("No. Offscreen Images", "Front-end", "Images", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public int? OffScreenImageCount { get; set; }

    [System.Obsolete]
    [ReportColumn("No. Above-the-Fold Images", "Front-end", "Images", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public int? AboveTheFoldImageCount { get; set; }

    /// <summary>
    /// Has an AuditTypeScope but no ReportColumn, so no report column is described for it through
    /// this attribute.
    /// </summary>
    [System.Obsolete]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public bool? ImageNotOptimised { get; set; }

    /// <summary>
    /// The base-element flags, like the other plain bool? properties without attributes, get no
    /// report column from this part of the class. Null leaves a check unset, as opposed to false.
    /// </summary>
    public bool? BaseUrlMalformedOrEmpty { get; set; }

    public bool? BaseFoundMoreThanOnce { get; set; }

    public bool? BaseFoundMoreThanOnceAndDiffers { get; set; }

    /// <summary>
    /// Qualified as HtmlData.Html because, inside the Dalrotix.Core.WebsiteAuditor.Urls namespace,
    /// a bare Html would resolve to the enclosing Dalrotix.Core.Html namespace before any using
    /// directive is looked at.
    /// </summary>
    public HtmlData.Html Html{ get; set; }

    public bool? HtmlResponseContainsContent { get; set; }

    /// <summary>
    /// The HTML columns use the string "--" as their fallback, not 0 or false.
    /// </summary>
    [ReportColumn("Has HTML", "Internal", "HTML", "--", ReportUrlScope.Internal)]
    public bool? HasHtml { get; set; }

    [ReportColumn("Invalid HTML", "Internal", "HTML", "--", ReportUrlScope.Internal)]
    public bool? InvalidHtml { get; set; }

    /// <summary>
    /// The only HTML-group column here that holds text. Null and an empty string stay distinct
    /// values.
    /// </summary>
    [ReportColumn("Doctype", "Internal", "HTML", "--", ReportUrlScope.Internal)]
    public string DocType { get; set; }

    /// <summary>
    /// The DOM size metrics are grouped under the Internal and HTML column headings but are scoped
    /// to the Frontend audit type, not SEO.
    /// </summary>
    [ReportColumn("DOM Total Nodes", "Internal", "HTML", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public int? TotalNodes{ get; set; }

    [ReportColumn("DOM Node Depth", "Internal", "HTML", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public int? MaxNodeDepth{ get; set; }

    [ReportColumn("DOM Node Width", "Internal", "HTML", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public int? MaxNodeWidth{ get; set; }

    [ReportColumn("Invalid HEAD Elements", "Internal", "HTML", "--", ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.SEO)]
    public string InvalidHeadElements { get; set; }

    /// <summary>
    /// Scoped to the SEO audit type together with InvalidHeadElements. The string form lists the
    /// head elements, and ContainsInvalidHeadElements holds the matching yes or no flag.
    /// </summary>
    [ReportColumn("Contains Form with GET", "Internal", "HTML", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.SEO)]
    public bool? ContainsFormWithGetMethod {get;set;}

    /// <summary>
    /// The title, H1, meta description and body hashes are kept as 64-bit values rather than text.
    /// The named converter takes over their System.Text.Json handling from the default number
    /// handling.
    /// </summary>
    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? TitleHash { get; set; }

    /// <summary>
    /// Each FoundMoreThanOnce flag sits next to the hash for the same element: title, H1 or meta
    /// description.
    /// </summary>
    public bool? TitleFoundMoreThanOnce { get; set; }

    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? Header1Hash { get; set; }

    public bool? Header1FoundMoreThanOnce { get; set; }

    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? MetaDescriptionHash { get; set; }

    public bool? MetaDescriptionFoundMoreThanOnce { get; set; }

    /// <summary>
    /// The two noscript-in-head flags are separate, so the second can record the narrower case of a
    /// noscript element that holds an image.
    /// </summary>
    public bool? HeadElementContainsNoScript { get; set; }

    public bool? HeadElementContainsNoScriptWithImage { get; set; }

    public bool? ContainsInvalidHeadElements { get; set; }

    /// <summary>
    /// Obsolete, with no report or audit attributes at all, so only the Obsolete marker describes
    /// it.
    /// </summary>
    [System.Obsolete]
    public bool? BodyElementContainsNoScript { get; set; }

    [System.Obsolete]
    public bool? TooManyRequestsPerDomain { get; set; }

    /// <summary>
    /// The compatibility-mode properties form a set: the mode value, where it was found, whether
    /// the head and headers differ, and whether the meta position is invalid. The location uses an
    /// enum type of the same name as the property.
    /// </summary>
    [System.Obsolete]
    [ReportColumn("Document Compatibility Mode", "Front-end", "HTML", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public string DocumentCompatibilityMode { get; set; }

    [System.Obsolete]
    [ReportColumn("Document Compatibility Mode Location", "Front-end", "HTML", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public DocumentCompatibilityModeLocation? DocumentCompatibilityModeLocation { get; set; }

    [System.Obsolete]
    [ReportColumn("Document Compatibility Mode In Head and Headers Different", "Front-end", "HTML", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public bool? DocumentCompatibilityModeInHeadAndHeadersDiffer { get; set; }

    [System.Obsolete]
    [ReportColumn("Document Compatibility Mode Meta Position Invalid", "Front-end", "HTML", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public bool? DocumentCompatibilityModeMetaPositionInvalid { get; set; }

    [System.Obsolete]
    [ReportColumn("Character Set Is UTF-8", "Front-end", "HTML", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public bool? CharSetIsUtf8 { get; set; }

    /// <summary>
    /// The fallback is written as Dalrotix.Core.Html.CharSetLocation.None in full, so the attribute
    /// argument names the enum type and not the property of the same name.
    /// </summary>
    [System.Obsolete]
    [ReportColumn("Character Set Location", "Front-end", "HTML", Dalrotix.Core.Html.CharSetLocation.None, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public CharSetLocation? CharSetLocation { get; set; }

    [System.Obsolete]
    [ReportColumn("Character Set Meta Position Invalid", "Front-end", "HTML", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public bool? CharSetMetaPositionInvalid { get; set; }

    /// <summary>
    /// A count rather than a flag, so the fallback is 0, against false for the boolean validation
    /// columns that follow.
    /// </summary>
    [System.Obsolete]
    [ReportColumn("No. Resources With Empty Src Or Href", "Front-end", "HTML", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public int? ResourcesWithEmptySrcOrHref { get; set; }

    /// <summary>
    /// The HTML validation flags from here to AttributeHasDoubleQuotes each pair a Front-end/HTML
    /// column with the Frontend audit type. All use false as the fallback except ValidHtml, which
    /// uses true.
    /// </summary>
    [System.Obsolete]
    [ReportColumn("Valid HTML", "Front-end", "HTML", true, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public bool? ValidHtml { get; set; }

    [System.Obsolete]
    [ReportColumn("Duplicate Ids", "Front-end", "HTML", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public bool? DuplicateHtmlIds { get; set; }

    [System.Obsolete]
    [ReportColumn("Special Characters Not Escaped", "Front-end", "HTML", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public bool? SpecialCharacterNotEscaped { get; set; }

    [System.Obsolete]
    [ReportColumn("Tag Pair Broken", "Front-end", "HTML", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public bool? TagPairMissing { get; set; }

    [System.Obsolete]
    [ReportColumn("Uppercase Tag Name", "Front-end", "HTML", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public bool? UppercaseTagName { get; set; }

    [System.Obsolete]
    [ReportColumn("Duplicate Attribute", "Front-end", "HTML", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public bool? DuplicateAttribute { get; set; }

    [System.Obsolete]
    [ReportColumn("Uppercase Attribute", "Front-end", "HTML", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public bool? UppercaseAttribute { get; set; }

    [System.Obsolete]
    [ReportColumn("Unsafe Character in Attribute", "Front-end", "HTML", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public bool? AttributeHasUnsafeCharacter { get; set; }

    [System.Obsolete]
    [ReportColumn("Attribute Missing Double Quotes", "Front-end", "HTML", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Frontend)]
    public bool? AttributeHasDoubleQuotes { get; set; }

    /// <summary>
    /// A hash of the whole response body, using the same converter as the title and heading hashes.
    /// It has no report column.
    /// </summary>
    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? ResponseBodyHash { get; set; }

    /// <summary>
    /// The CSS group's counts and flags are all scoped to the Performance audit type.
    /// </summary>
    [System.Obsolete]
    [ReportColumn("Duplicate CSS Resources", "Front-end", "CSS", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? DuplicateCssResource { get; set; }

    [System.Obsolete]
    [ReportColumn("Identical CSS Resources", "Front-end", "CSS", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? IdenticalCssResources { get; set; }

    [System.Obsolete]
    [ReportColumn("CSS Loaded Before JS", "Front-end", "CSS", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public bool? StyleSheetsLoadedBeforeJavascript { get; set; }

    [System.Obsolete]
    [ReportColumn("Loads Critical CSS", "Front-end", "CSS", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public bool? LoadsCriticalCssInHead { get; set; }

    [System.Obsolete]
    [ReportColumn("Loads Critical CSS First", "Front-end", "CSS", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public bool? LoadsCriticalCssInHeadFirst { get; set; }

    /// <summary>
    /// Heading is in KiB, so 3 KiB of style sheets would read as 3. The decimal type keeps
    /// fractional sizes such as 0.5.
    /// </summary>
    [System.Obsolete]
    [ReportColumn("Total CSS Size (KiB)", "Front-end", "CSS", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public decimal? TotalCssSize { get; set; }

    [System.Obsolete]
    [ReportColumn("Contains CSS Absolute Measurements", "Front-end", "CSS", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public bool? CssContainsMeasurements { get; set; }

    [System.Obsolete]
    [ReportColumn("Contains Inline Style Declarations", "Front-end", "CSS", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public bool? ContainsInlineStyles { get; set; }

    /// <summary>
    /// Has no ReportColumn, unlike ContainsInlineStyles above it, so only the audit type is
    /// recorded for it.
    /// </summary>
    [System.Obsolete]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public bool? ContainsElementsWithInlineStyles { get; set; }

    [System.Obsolete]
    [ReportColumn("Body Contains Style Sheets", "Front-end", "CSS", false, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public bool? ContainsStyleSheetsOutsideOfHead { get; set; }

    /// <summary>
    /// The only JavaScript-group column in this part, placed under the Front-end/JavaScript
    /// headings with a fallback of 0.
    /// </summary>
    [System.Obsolete]
    [ReportColumn("Duplicate JS Resources", "Front-end", "JavaScript", 0, ReportUrlScope.Internal)]
    [AuditTypeScope(AuditTypeScope.Performance)]
    public int? DuplicateJsResource { get; set; }
}
