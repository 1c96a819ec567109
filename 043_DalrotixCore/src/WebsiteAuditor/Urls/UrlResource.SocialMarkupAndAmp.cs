/*
 * Declares the social markup, author and AMP data points that a crawled URL carries, as nullable
 * auto-properties on one part of the partial UrlResource class. Each property has two attributes.
 * A ReportColumn attribute gives a column label, a section string, a group string, a per-column
 * literal and ReportUrlScope.Internal. An AuditTypeScope attribute names the audit type the column
 * belongs to. No logic runs here: values are written and read by code outside this part, and the
 * attributes are metadata for any code that reads them by reflection. The nullable types keep an
 * unset value distinct from a real false or zero.
 */
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Urls
{
    public sealed partial class UrlResource
    {
        #region Social

        /// <summary>
        /// This is the only column in the group "Twitter Card". Later image columns use "X Card
        /// Image", and flags use "Social Hints". Renaming a group string here moves only this one
        /// column.
        /// </summary>
        [ReportColumn("Twitter Card Image URL", "Social Markup", "Twitter Card", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public string TwitterCardImage { get; set; }

        /// <summary>
        /// These are tag counts, so the per-column literal is 0, not the "--" used by the text and
        /// flag columns. Because the type is int?, a count that was never set stays null rather
        /// than reading as 0.
        /// </summary>
        [ReportColumn("No. Open Graph Titles", "Social Markup", "Open Graph", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? OpenGraphTitles { get; set; }

        [ReportColumn("No. Open Graph Descriptions", "Social Markup", "Open Graph", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? OpenGraphDescriptions { get; set; }

        [ReportColumn("No. Open Graph URLs", "Social Markup", "Open Graph", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? OpenGraphUrls { get; set; }

        /// <summary>
        /// The "Social Hints" columns hold yes/no findings as bool?. That gives three states: null
        /// (not set), true and false. Code that reads them must handle null separately from false.
        /// </summary>
        [ReportColumn("Open Graph Tags Missing", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? OpenGraphTagsMissing { get; set; }

        [ReportColumn("Open Graph Tags Incomplete", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? OpenGraphTagsIncomplete { get; set; }

        [ReportColumn("Open Graph Tags Outside of Head", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? OpenGraphTagsOutsideOfHead { get; set; }

        [ReportColumn("Multiple Open Graph Tags", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? OpenGraphTagsMultiple { get; set; }

        /// <summary>
        /// The label ties this flag to a comparison between the Open Graph URL and the canonical
        /// URL. The comparison itself is done wherever the property is set, not here.
        /// </summary>
        [ReportColumn("Open Graph URL Not Canonical", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? OpenGraphUrlNotCanonical { get; set; }

        [ReportColumn("Open Graph Image URL Relative", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? OpenGraphImageRelativeUrl { get; set; }

        /// <summary>
        /// The X Card flags mirror the Open Graph flags above in the same group with the same
        /// types. Their property names start with XCards, while the image flags further down start
        /// with XCardImage.
        /// </summary>
        [ReportColumn("X Card Tags Missing", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? XCardsMissing { get; set; }

        [ReportColumn("X Card Tags Incomplete", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? XCardsIncomplete { get; set; }

        [ReportColumn("X Card Tags Outside of Head", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? XCardsOutsideOfHead { get; set; }

        /// <summary>
        /// Only the label says what this flag means. The property name and the label differ in
        /// wording ("UsingProperty" versus "Use Property").
        /// </summary>
        [ReportColumn("X Card Tags Use Property", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? XCardsUsingProperty { get; set; }

        [ReportColumn("Multiple X Card Tags", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? XCardsMultiple { get; set; }

        [ReportColumn("X Card Image URL Relative", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? XCardImageRelativeUrl { get; set; }

        /// <summary>
        /// The labels say these count URLs with a duplicate value, not tags. They share the 0
        /// literal used by the other count columns.
        /// </summary>
        [ReportColumn("URLs with duplicate Open Graph Titles", "Social Markup", "Social Duplicates", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? DuplicateOpenGraphTitleCount { get; set; }

        [ReportColumn("URLs with duplicate Open Graph Descriptions", "Social Markup", "Social Duplicates", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? DuplicateOpenGraphDescriptionCount { get; set; }

        /// <summary>
        /// The property names say TwitterCard while the labels say "X Card". A search by report
        /// label will not find these names.
        /// </summary>
        [ReportColumn("URLs with duplicate X Card Titles", "Social Markup", "Social Duplicates", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? DuplicateTwitterCardTitleCount { get; set; }

        [ReportColumn("URLs with duplicate X Card Descriptions", "Social Markup", "Social Duplicates", 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? DuplicateTwitterCardDescriptionCount { get; set; }

        /// <summary>
        /// This block records the fetch of the Open Graph image: status code, robots.txt disallow,
        /// content type, size and pixel dimensions. Each stays null until something sets it.
        /// </summary>
        [ReportColumn("Open Graph Image HTTP Status Code", "Social Markup", "Open Graph Image", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? OpenGraphImageHttpStatus { get; set; }

        [ReportColumn("Open Graph Image Disallowed by robots.txt", "Social Markup", "Open Graph Image", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? OpenGraphImageDisallowed { get; set; }

        [ReportColumn("Open Graph Image Content Type", "Social Markup", "Open Graph Image", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public string OpenGraphImageContentType { get; set; }

        /// <summary>
        /// The size is a long? in bytes, so it can hold values above the int range. For example,
        /// 3,000,000,000 bytes fits here but would not fit in int.
        /// </summary>
        [ReportColumn("Open Graph Image File Size (bytes)", "Social Markup", "Open Graph Image", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public long? OpenGraphImageFileSize { get; set; }

        [ReportColumn("Open Graph Image Width (px)", "Social Markup", "Open Graph Image", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? OpenGraphImageWidth { get; set; }

        [ReportColumn("Open Graph Image Height (px)", "Social Markup", "Open Graph Image", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? OpenGraphImageHeight { get; set; }

        /// <summary>
        /// The X Card image block has the same six fields, with the same types and units, as the
        /// Open Graph image block. That lets the two report groups line up column for column.
        /// </summary>
        [ReportColumn("X Card Image HTTP Status Code", "Social Markup", "X Card Image", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? XCardImageHttpStatus { get; set; }

        [ReportColumn("X Card Image Disallowed by robots.txt", "Social Markup", "X Card Image", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? XCardImageDisallowed { get; set; }

        [ReportColumn("X Card Image Content Type", "Social Markup", "X Card Image", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public string XCardImageContentType { get; set; }

        /// <summary>
        /// As with the Open Graph image, a long? in bytes holds sizes that an int could not.
        /// </summary>
        [ReportColumn("X Card Image File Size (bytes)", "Social Markup", "X Card Image", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public long? XCardImageFileSize { get; set; }

        [ReportColumn("X Card Image Width (px)", "Social Markup", "X Card Image", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? XCardImageWidth { get; set; }

        [ReportColumn("X Card Image Height (px)", "Social Markup", "X Card Image", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public int? XCardImageHeight { get; set; }

        /// <summary>
        /// These flags are kept separately from the raw status, size and dimension columns above,
        /// so they can disagree with them if set inconsistently. The 5 MB and size/ratio thresholds
        /// appear here only as label text, so changing a check elsewhere does not update these
        /// labels.
        /// </summary>
        [ReportColumn("Open Graph Image URL Not HTTP 200", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? OpenGraphImageNon200 { get; set; }

        [ReportColumn("Open Graph Image Not a Supported Image", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? OpenGraphImageInvalid { get; set; }

        [ReportColumn("Open Graph Image Over 5 MB", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? OpenGraphImageOver5MB { get; set; }

        [ReportColumn("Open Graph Image Wrong Size or Ratio", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? OpenGraphImageIncorrectSize { get; set; }

        /// <summary>
        /// These are the X Card equivalents of the four Open Graph image flags just above, with
        /// matching labels apart from the prefix.
        /// </summary>
        [ReportColumn("X Card Image URL Not HTTP 200", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? XCardImageNon200 { get; set; }

        [ReportColumn("X Card Image Not a Supported Image", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? XCardImageInvalid { get; set; }

        [ReportColumn("X Card Image Over 5 MB", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? XCardImageOver5MB { get; set; }

        [ReportColumn("X Card Image Wrong Size or Ratio", "Social Markup", "Social Hints", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public bool? XCardImageIncorrectSize { get; set; }
        #endregion

        #region Author

        /// <summary>
        /// The author columns still use AuditTypeScope.Social and the "Social Markup" section, with
        /// their own "Author" group. Both are plain strings, where null means no value was
        /// recorded.
        /// </summary>
        [ReportColumn("Author", "Social Markup", "Author", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public string Author { get; set; }

        [ReportColumn("Author URL", "Social Markup", "Author", "--", ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Social)]
        public string AuthorUrl { get; set; }

        #endregion

        #region Amp

        /// <summary>
        /// The AMP columns pass null as the group string, so they sit directly under the "AMP"
        /// section. They use AuditTypeScope.Amp, which separates them from the social columns.
        /// Their literals are false or 0 rather than "--".
        /// </summary>
        [ReportColumn("AMP Code Valid", "AMP", null, false, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Amp)]
        public bool? IsAmpValid { get; set; }

        /// <summary>
        /// The error count is int? and its literal is 0. Nothing here forces it to agree with
        /// IsAmpValid, so the two can only be checked against each other where they are set.
        /// </summary>
        [ReportColumn("AMP Code Errors", "AMP", null, 0, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Amp)]
        public int? AmpErrors { get; set; }

        [ReportColumn("Has AMP Page URL", "AMP", null, false, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Amp)]
        public bool? HasAmpUrl { get; set; }

        /// <summary>
        /// The property name says "OnlyFoundInRenderedDom", but the label reads "AMP Page URL in
        /// Rendered DOM" without "only". Go by how the setter fills it, not by either wording.
        /// </summary>
        [ReportColumn("AMP Page URL in Rendered DOM", "AMP", null, false, ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Amp)]
        public bool? AmpUrlOnlyFoundInRenderedDom { get; set; }

        #endregion
    }
}
