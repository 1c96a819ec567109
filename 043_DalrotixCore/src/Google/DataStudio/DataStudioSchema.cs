/*
 * Builds the field list of a Google Data Studio connector schema, serialized to JSON under the key
 * "schema". The constructor first appends a fixed set of project, crawl and audit-metric fields,
 * then calls the abstract Build so each subclass appends its own fields after them. Each Add
 * helper creates one SchemaField with a data type and, where it applies, date semantics or a
 * default aggregation, appends it to the shared Schema list and returns it. Sort can be called
 * afterwards to reorder the whole list by field name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Dalrotix.Core.Google.DataStudio.Models.Responses;
using Dalrotix.Core.Google.DataStudio.Schemas;

namespace Dalrotix.Core.Google.DataStudio;

/// <summary>
/// Subclasses supply only Build; the default fields and the helper methods are shared, so every
/// instance starts with the same default fields in the same order.
/// </summary>
public abstract class DataStudioSchema
{
    /// <summary>
    /// The initializer runs before the constructor body, so the list already exists when
    /// BuildDefaults and Build append to it. The public setter lets Sort, or any caller, replace
    /// the whole list.
    /// </summary>
    [JsonPropertyName("schema")]
    public IList<SchemaField> Schema { get; set; } = new List<SchemaField>();

    /// <summary>
    /// The order of the two calls fixes the list order: defaults first, then subclass fields. Build
    /// is called from the base constructor, so it runs after the subclass's field initializers but
    /// before the subclass constructor body; anything Build reads must not depend on values set in
    /// that body.
    /// </summary>
    protected DataStudioSchema()
    {
        // Create default fields.
        BuildDefaults();

        // Do schema specific building.
        Build();
    }

    /// <summary>
    /// Implementations append their fields, normally through the Add helpers. Nothing checks names,
    /// so a subclass field that repeats a default name such as "Project" is added as a second
    /// entry.
    /// </summary>
    protected abstract void Build();

    /// <summary>
    /// Builds a new list ordered by Name alone and assigns it to Schema, so a reference to the old
    /// list taken earlier keeps the old order. Ordinal comparison orders by character code: "Zeta"
    /// comes before "alpha" because uppercase letters precede lowercase. OrderBy is stable, so
    /// fields with equal names keep their relative order.
    /// </summary>
    public void Sort()
    {
        Schema = Schema.OrderBy(s => s.Name, System.StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Adds a plain text field with DataType STRING and no semantics, description or aggregation
    /// set. The field is appended to Schema and returned; nothing checks for an existing field with
    /// the same name. Group defaults to "Project".
    /// </summary>
    public SchemaField AddDimension(string name, string label, string group = "Project")
    {
        var field = new SchemaField
        {
            Name = name,
            Label = label,
            Group = group,
            DataType = DataType.STRING
        };

        Schema.Add(field);

        return field;
    }

    /// <summary>
    /// Dates are sent as strings: DataType stays STRING, and the FieldSemantics marks the value as
    /// a year-month-day-minute date and the field as a dimension, which is all that separates it
    /// from AddDimension.
    /// </summary>
    public SchemaField AddDateDimension(string name, string label, string group = "Project")
    {
        var semantics = new FieldSemantics
        {
            SemanticType = SemanticTypes.YEAR_MONTH_DAY_MINUTE,
            ConceptType = ConceptType.Dimension
        };

        var field = new SchemaField
        {
            Name = name,
            Label = label,
            Group = group,
            DataType = DataType.STRING,
            Semantics = semantics
        };

        Schema.Add(field);

        return field;
    }

    /// <summary>
    /// Adds a NUMBER field. Description is stored as given, so null and "" both reach the field
    /// unchanged. Unless the caller passes another value, DefaultAggregationType is NONE, and
    /// BuildDefaults relies on that default for every numeric field it adds.
    /// </summary>
    public SchemaField AddNumericDimension(string name, string label, string? description = null, string group = "Project", AggregationTypes aggregationType = AggregationTypes.NONE)
    {
        var field = new SchemaField
        {
            Name = name,
            Label = label,
            Group = group,
            Description = description,
            DataType = DataType.NUMBER,
            DefaultAggregationType = aggregationType
        };

        Schema.Add(field);

        return field;
    }

    /// <summary>
    /// Same as AddNumericDimension except that DataType is BOOLEAN; the aggregation parameter lets
    /// a caller set one, with NONE as the default. BuildDefaults adds no boolean fields.
    /// </summary>
    public SchemaField AddBooleanDimension(string name, string label, string? description = null, string group = "Project", AggregationTypes aggregationType = AggregationTypes.NONE)
    {
        var field = new SchemaField
        {
            Name = name,
            Label = label,
            Group = group,
            Description = description,
            DataType = DataType.BOOLEAN,
            DefaultAggregationType = aggregationType
        };

        Schema.Add(field);

        return field;
    }

    /// <summary>
    /// Appends the fields every schema shares, in a fixed order, each with an explicit group. The
    /// constructor calls it once; calling it again appends a second copy of every field, since the
    /// Add helpers do not check for duplicates.
    /// </summary>
    protected void BuildDefaults()
    {
        // The project name field comes first in the list, and stays first until Sort is called.
        AddDimension("Project", "Project", "Project");
        // Both date fields go through AddDateDimension, so they are STRING values tagged with date
        // semantics.
        AddDateDimension("StartDate", "Start Date Time", "Project");
        AddDateDimension("PreviousStartDate", "Previous Start Date Time", "Project");

        // Crawl.
        AddNumericDimension("SiteScore", "Audit Score", "Total Audit Score", "Crawl");
        // Where no text is wanted, an empty string is passed rather than null, so Description is
        // set to "" on this field and on the others below that pass "".
        AddNumericDimension("SeoScore", "SEO Score", "", "Crawl");
        // The description is the third argument and the group the fourth, so positional order
        // matters here: swapping them would put "Crawl" into Description and the text into Group.
        AddNumericDimension("CrawledUrls", "All URLs", "Total number crawled URLs", "Crawl");
        AddNumericDimension("CrawledSuccessUrls", "Success URLs", "Total number crawled URLs that has a status of Success", "Crawl");
        AddNumericDimension("CrawledNotFoundUrls", "Not Found URLs", "Total number crawled URLs that has a status of Not Found", "Crawl");
        AddNumericDimension("CrawledRedirectedUrls", "Redirected URLs", "Total number crawled URLs that has a status of Redirect", "Crawl");
        AddNumericDimension("CrawledDisallowedUrls", "Disallowed URLs", "Total number crawled URLs that has a status of Disallowed", "Crawl");
        AddNumericDimension("CrawledTimedOutUrls", "Timed-out URLs", "Total number crawled URLs that has a status of Timed out", "Crawl");
        AddNumericDimension("CrawledForbiddenUrls", "Forbidden URLs", "Total number crawled URLs that has a status of Forbidden", "Crawl");
        AddNumericDimension("CrawledErrorUrls", "Error URLs", "Total number crawled URLs that has a status of Error", "Crawl");

        // Internal.
        AddNumericDimension("InternalUrlsScore", "Internal Score", "", "Internal");
        // Every field from here to the end passes an empty description and uses the NONE
        // aggregation default.
        AddNumericDimension("InternalUrls", "Internal All URLs", "", "Internal");
        AddNumericDimension("InternalSuccessfulUrls", "Internal Success URLs", "", "Internal");
        AddNumericDimension("InternalNotFoundUrls", "Internal Not Found URLs", "", "Internal");
        AddNumericDimension("InternalRedirectedUrls", "Internal Redirected URLs", "", "Internal");
        AddNumericDimension("InternalDisallowedUrls", "Internal Disallowed URLs", "", "Internal");
        AddNumericDimension("InternalTimedOutUrls", "Internal Timed-out URLs", "", "Internal");
        AddNumericDimension("InternalForbiddenUrls", "Internal Forbidden URLs", "", "Internal");
        AddNumericDimension("InternalErrorUrls", "Internal Error URLs", "", "Internal");
        AddNumericDimension("InternalSuccessfulHtmlUrls", "Internal HTML URLs", "", "Internal");
        AddNumericDimension("InternalNonHtmlUrls", "Internal Download URLs", "", "Internal");
        AddNumericDimension("InternalBrokenUrls", "Internal Broken URLs", "", "Internal");
        // Resource, External and the later fields carry their own group strings, so grouping
        // follows the fourth argument and not the comment headings above.
        AddNumericDimension("ResourceUrls", "Resources All URLs", "", "Resource");
        AddNumericDimension("ResourceSuccessfulUrls", "Resources Success URLs", "", "Resource");
        AddNumericDimension("ResourceNotFoundUrls", "Resources Not Found URLs", "", "Resource");
        AddNumericDimension("ResourceRedirectedUrls", "Resources Redirected URLs", "", "Resource");
        AddNumericDimension("ResourceDisallowedUrls", "Resources Disallowed URLs", "", "Resource");
        AddNumericDimension("ResourceTimedOutUrls", "Resources Timed-out URLs", "", "Resource");
        AddNumericDimension("ResourceForbiddenUrls", "Resources Forbidden URLs", "", "Resource");
        AddNumericDimension("ResourceErrorUrls", "Resources Error URLs", "", "Resource");
        AddNumericDimension("ResourceCssUrls", "Resources CSS URLs", "", "Resource");
        AddNumericDimension("ResourceJavaScriptUrls", "Resources JavaScript URLs", "", "Resource");
        AddNumericDimension("ResourceImagesUrls", "Resources Image URLs", "", "Resource");
        AddNumericDimension("ExternalUrls", "External All URLs", "", "External");
        AddNumericDimension("ExternalSuccessfulUrls", "External Success URLs", "", "External");
        AddNumericDimension("ExternalNotFoundUrls", "External Not Found URLs", "", "External");
        AddNumericDimension("ExternalRedirectedUrls", "External Redirected URLs", "", "External");
        AddNumericDimension("ExternalTimedOutUrls", "External Timed-out URLs", "", "External");
        AddNumericDimension("ExternalForbiddenUrls", "External Forbidden URLs", "", "External");
        AddNumericDimension("ExternalErrorUrls", "External Error URLs", "", "External");
        // Each group that has a score field adds it before that group's counts, as
        // IndexabilityScore comes before the indexable and non-indexable counts.
        AddNumericDimension("IndexabilityScore", "Indexability Score", "", "Indexability");
        AddNumericDimension("IndexableHtmlUrls", "Indexable HTML URLs", "", "Indexability");
        AddNumericDimension("NonIndexableHtmlUrls", "Non-Indexable HTML URLs", "", "Indexability");
        AddNumericDimension("OnPageScore", "On Page Score", "", "On Page");
        AddNumericDimension("ImageUrlsWithAltText", "Image URLs With Alt Text", "", "On Page");
        AddNumericDimension("ImageUrlsMissingAltText", "Image URLs Missing Alt Text", "", "On Page");
        AddNumericDimension("UrlsWithImagesWithoutAltText", "URLs With Images Without Alt Text", "", "On Page");
        // Title, meta description and H1 each get the same five counts, in the same order: Empty,
        // Missing, FoundMoreThanOnce, TooLong and TooShort.
        AddNumericDimension("TitleEmpty", "Title Empty", "", "On Page");
        AddNumericDimension("TitleMissing", "Title Missing", "", "On Page");
        AddNumericDimension("TitleFoundMoreThanOnce", "Title Found More Than Once", "", "On Page");
        AddNumericDimension("TitleTooLong", "Title Too Long", "", "On Page");
        AddNumericDimension("TitleTooShort", "Title Too Short", "", "On Page");
        AddNumericDimension("MetaDescriptionEmpty", "Meta Description Empty", "", "On Page");
        AddNumericDimension("MetaDescriptionMissing", "Meta Description Missing", "", "On Page");
        AddNumericDimension("MetaDescriptionFoundMoreThanOnce", "Meta Description Found More Than Once", "", "On Page");
        AddNumericDimension("MetaDescriptionTooLong", "Meta Description Too Long", "", "On Page");
        AddNumericDimension("MetaDescriptionTooShort", "Meta Description Too Short", "", "On Page");
        AddNumericDimension("Header1Empty", "H1 Empty", "", "On Page");
        AddNumericDimension("Header1Missing", "H1 Missing", "", "On Page");
        AddNumericDimension("Header1FoundMoreThanOnce", "H1 Found More Than Once", "", "On Page");
        AddNumericDimension("Header1TooLong", "H1 Too Long", "", "On Page");
        AddNumericDimension("Header1TooShort", "H1 Too Short", "", "On Page");
        AddNumericDimension("DuplicateContentScore", "Duplicate Content Score", "", "Duplicate Content");
        AddNumericDimension("UrlsWithDuplicateContent", "URLs With Duplicate Content", "", "Duplicate Content");
        AddNumericDimension("NearDuplicate", "Similar Content", "", "Duplicate Content");
        AddNumericDimension("UrlsWithDuplicateTitle", "URLs With Duplicate Title", "", "Duplicate Content");
        AddNumericDimension("UrlsWithDuplicateH1", "URLs With Duplicate H1", "", "Duplicate Content");
        AddNumericDimension("UrlsWithDuplicateMetaDescription", "URLs With Duplicate Meta Description", "", "Duplicate Content");
        AddNumericDimension("UrlsWithDuplicateTitleAndMetaDescription", "URLs With Duplicate Title And Meta Description", "", "Duplicate Content");
        // Name and label differ widely here: Name is the long identifier and Label the short
        // display text, so code that looks fields up by name must use the long form.
        AddNumericDimension("DuplicateUrlsWithSamePathAndQueryStringInDifferentOrder", "Technically Duplicate URLs", "", "Duplicate Content");
        // Social, Performance, Mobile Friendly and Security each get only a score field and no
        // counts.
        AddNumericDimension("SocialScore", "Social Score", "", "Social");
        AddNumericDimension("LinksScore", "Links Score", "", "Links");
        // Most link counts come in pairs, a total and a Unique variant, with "Unique" placed
        // either first or after Internal or External depending on the field, so names must be used
        // exactly as written.
        AddNumericDimension("InternalLinks", "Internal Links", "", "Links");
        AddNumericDimension("UniqueInternalLinks", "Unique Internal Links", "", "Links");
        AddNumericDimension("InternalFollowedLinks", "Internal Followed Links", "", "Links");
        AddNumericDimension("UniqueInternalFollowedLinks", "Unique Internal Followed Links", "", "Links");
        AddNumericDimension("InternalNofollowedLinks", "Internal Nofollowed Links", "", "Links");
        AddNumericDimension("UniqueInternalNofollowedLinks", "Unique Internal Nofollowed Links", "", "Links");
        AddNumericDimension("InternalBrokenLinks", "Internal Broken Links", "", "Links");
        AddNumericDimension("InternalUniqueBrokenLinks", "Internal Unique Broken Links", "", "Links");
        AddNumericDimension("InternalSuccessLinks", "Internal Success Links", "", "Links");
        AddNumericDimension("InternalUniqueSuccessLinks", "Internal Unique Success Links", "", "Links");
        AddNumericDimension("InternalNotFoundLinks", "Internal Not Found Links", "", "Links");
        AddNumericDimension("InternalUniqueNotFoundLinks", "Internal Unique Not Found Links", "", "Links");
        AddNumericDimension("InternalRedirectLinks", "Internal Redirect Links", "", "Links");
        AddNumericDimension("InternalUniqueRedirectLinks", "Internal Unique Redirect Links", "", "Links");
        AddNumericDimension("InternalErrorLinks", "Internal Error Links", "", "Links");
        AddNumericDimension("InternalUniqueErrorLinks", "Internal Unique Error Links", "", "Links");
        AddNumericDimension("InternalForbiddenLinks", "Internal Forbidden Links", "", "Links");
        AddNumericDimension("InternalUniqueForbiddenLinks", "Internal Unique Forbidden Links", "", "Links");
        AddNumericDimension("InternalTimeoutLinks", "Internal Timeout Links", "", "Links");
        AddNumericDimension("InternalUniqueTimeoutLinks", "Internal Unique Timeout Links", "", "Links");
        AddNumericDimension("InternalNotCrawledLinks", "Internal Not Crawled Links", "", "Links");
        AddNumericDimension("InternalUniqueNotCrawledLinks", "Internal Unique Not Crawled Links", "", "Links");
        AddNumericDimension("InternalJavaScriptLinks", "Internal JavaScript Links", "", "Links");
        AddNumericDimension("UniqueInternalJavaScriptLinks", "Unique Internal JavaScript Links", "", "Links");
        AddNumericDimension("ExternalLinks", "External Links", "", "Links");
        AddNumericDimension("UniqueExternalLinks", "Unique External Links", "", "Links");
        AddNumericDimension("ExternalFollowedLinks", "External Followed Links", "", "Links");
        AddNumericDimension("UniqueExternalFollowedLinks", "Unique External Followed Links", "", "Links");
        AddNumericDimension("ExternalNofollowedLinks", "External Nofollowed Links", "", "Links");
        AddNumericDimension("UniqueExternalNofollowedLinks", "Unique External Nofollowed Links", "", "Links");
        AddNumericDimension("ExternalBrokenLinks", "External Broken Links", "", "Links");
        AddNumericDimension("ExternalUniqueBrokenLinks", "External Unique Broken Links", "", "Links");
        AddNumericDimension("ExternalSuccessLinks", "External Success Links", "", "Links");
        AddNumericDimension("ExternalUniqueSuccessLinks", "External Unique Success Links", "", "Links");
        AddNumericDimension("ExternalNotFoundLinks", "External Not Found Links", "", "Links");
        AddNumericDimension("ExternalUniqueNotFoundLinks", "External Unique Not Found Links", "", "Links");
        AddNumericDimension("ExternalRedirectLinks", "External Redirect Links", "", "Links");
        AddNumericDimension("ExternalUniqueRedirectLinks", "External Unique Redirect Links", "", "Links");
        AddNumericDimension("ExternalErrorLinks", "External Error Links", "", "Links");
        AddNumericDimension("ExternalUniqueErrorLinks", "External Unique Error Links", "", "Links");
        AddNumericDimension("ExternalForbiddenLinks", "External Forbidden Links", "", "Links");
        AddNumericDimension("ExternalUniqueForbiddenLinks", "External Unique Forbidden Links", "", "Links");
        AddNumericDimension("ExternalTimeoutLinks", "External Timeout Links", "", "Links");
        AddNumericDimension("ExternalUniqueTimeoutLinks", "External Unique Timeout  Links", "", "Links");
        AddNumericDimension("ExternalNotCrawledLinks", "External Not Crawled Links", "", "Links");
        AddNumericDimension("ExternalUniqueNotCrawledLinks", "External Unique Not Crawled Links", "", "Links");
        AddNumericDimension("ExternalJavaScriptLinks", "External JavaScript Links", "", "Links");
        AddNumericDimension("UniqueExternalJavaScriptLinks", "Unique External JavaScript Links", "", "Links");
        AddNumericDimension("XmlSitemapsScore", "XML Sitemaps Score", "", "XML Sitemaps");
        AddNumericDimension("SitemapUrls", "Sitemap URLs", "", "XML Sitemaps");
        AddNumericDimension("NotFoundSitemapUrls", "NotFound Sitemap URLs", "", "XML Sitemaps");
        AddNumericDimension("ErrorSitemapUrls", "Error Sitemap URLs", "", "XML Sitemaps");
        AddNumericDimension("ForbiddenSitemapUrls", "Forbidden Sitemap URLs", "", "XML Sitemaps");
        AddNumericDimension("DisallowedSitemapUrls", "Disallowed Sitemap URLs", "", "XML Sitemaps");
        AddNumericDimension("RedirectedSitemapUrls", "Redirected Sitemap URLs", "", "XML Sitemaps");
        AddNumericDimension("IndexableSitemapUrls", "Indexable Sitemap URLs", "", "XML Sitemaps");
        AddNumericDimension("NonIndexableSitemapUrls", "NonIndexable Sitemap URLs", "", "XML Sitemaps");
        AddNumericDimension("NoindexedSitemapUrls", "Noindexed Sitemap URLs", "", "XML Sitemaps");
        AddNumericDimension("CanonicalizedSitemapUrls", "Canonicalized Sitemap URLs", "", "XML Sitemaps");
        // These eight fields share the group string "Structed Data"; a new field must use that
        // exact string to join the same group.
        AddNumericDimension("UrlsWithStructuredData", "URLs With Structured Data", "", "Structed Data");
        AddNumericDimension("UrlsWithoutStructuredData", "URLs Without Structured Data", "", "Structed Data");
        AddNumericDimension("UrlsWithGoogleSearchFeatures", "URLs With Search Features", "", "Structed Data");
        AddNumericDimension("UrlsWithoutGoogleSearchFeatures", "URLs Without Search Features", "", "Structed Data");
        AddNumericDimension("UrlsWithPassedSchemaEntities", "URLs With Passed Schema Entities", "", "Structed Data");
        AddNumericDimension("UrlsWithFailedSchemaEntities", "URLs With Failed Schema Entities", "", "Structed Data");
        AddNumericDimension("UrlsWithPassedGoogleSearchFeatures", "URLs With Passed Search Features", "", "Structed Data");
        AddNumericDimension("UrlsWithFailedGoogleSearchFeatures", "URLs With Failed Search Features", "", "Structed Data");
        // Organic visit totals are listed alongside separate mobile, desktop and tablet fields.
        AddNumericDimension("TrafficScore", "Traffic Score", "", "Traffic");
        AddNumericDimension("TotalOrganicVisits", "Total Organic Visits", "", "Traffic");
        AddNumericDimension("TotalMobileOrganicVisits", "Total Mobile Organic Visits", "", "Traffic");
        AddNumericDimension("TotalDesktopOrganicVisits", "Total Desktop Organic Visits", "", "Traffic");
        AddNumericDimension("TotalTabletOrganicVisits", "Total Tablet Organic Visits", "", "Traffic");
        AddNumericDimension("UrlsWithNoOrganicSearchTraffic", "URLs Without Organic Search Traffic", "", "Traffic");
        AddNumericDimension("InternationalScore", "International Score", "", "International");
        AddNumericDimension("UrlsWithHreflangAnnotations", "URLs With Hreflang Annotations", "", "International");
        AddNumericDimension("UrlsMissingHreflangAnnotations", "URLs Missing Hreflang Annotations", "", "International");
        AddNumericDimension("UniqueHreflangAnnotations", "Unique Hreflang Annotations", "", "International");
        AddNumericDimension("ExternalHreflangUrls", "External Hreflang URLs", "", "International");
        AddNumericDimension("PerformanceScore", "Performance Score", "", "Performance");
        AddNumericDimension("MobileFriendlyScore", "Mobile Friendly Score", "", "Mobile Friendly");
        // Security is the last default field, so the fields added by Build follow it directly in
        // the list until Sort is called.
        AddNumericDimension("SecurityScore", "Security Score", "", "Security");
    }
}
