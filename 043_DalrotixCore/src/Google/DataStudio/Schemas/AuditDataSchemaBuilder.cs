/*
 * Defines the audit report's Data Studio schema as a fixed list of named fields, each with a
 * display label, an optional description and a group. The base class calls Build, and Build
 * registers every field through the inherited AddNumericDimension and AddDimension methods.
 * Performance metrics also get one numeric field per MetricStatus member, produced by the private
 * enum helper. Because every identifier is a hard-coded string, renaming one here changes the
 * field name that reports bind to.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor.Performance;

namespace Dalrotix.Core.Google.DataStudio.Schemas;

/// <summary>
/// Inherits the field-registration methods from DataStudioSchema and only supplies the list of
/// fields, so it holds no state of its own.
/// </summary>
public class AuditDataSchemaBuilder : DataStudioSchema
{
    /// <summary>
    /// Registers fields in source order, section by section. Arguments are passed as field name,
    /// display label, description and group, so the string each call passes in fourth place, or as
    /// group, decides the section the field appears under.
    /// </summary>
    protected override void Build()
    {
        // base sets
        AddNumericDimension("URLs", "URLs (count)", "Used as a metric to return URLs for aggregate Dimensions (see Dalrotix's Data Studio guide)", "URL");
        // The four status-code fields split the same kind of value by link scope: all, internal,
        // external and resources.
        AddNumericDimension("AllHttpStatusCodes", "HTTP Status Code (All)", "URL", "Project");
        AddNumericDimension("InternalHttpStatusCodes", "HTTP Status Code (Internal)", "URL", "Project");
        AddNumericDimension("ExternalHttpStatusCodes", "HTTP Status Code (External)", "URL", "Project");
        AddNumericDimension("ResourceHttpStatusCodes", "HTTP Status Code (Resources)", "URL", "Project");

        // structured data dimensions
        AddNumericDimension("StructuredDataErrors", "Structured Data Errors", "", "Structured Data");
        AddNumericDimension("StructuredDataFormats", "Structured Data Formats", "", "Structured Data");

        // internal dimensions
        AddNumericDimension("Pagination", "Pagination Status", "", "Internal");

        // index dimensions
        AddNumericDimension("CanonicalStatus", "Canonical Status", "", group: "Indexability");
        AddNumericDimension("IndexabilityStatus", "Indexable Status", "", group: "Indexability");

        // International dimensions
        AddNumericDimension("Hreflang", "Hreflang", "", group: "International");
        AddNumericDimension("HtmlLang", "HTML Lang", "", group: "International");

        // Performance dimensions
        AddNumericDimension("CLS", "CLS", "", group: "Performance");
        // Each metric is registered twice, first as a single field named after the metric and then
        // as one field per MetricStatus member. For "CLS" that gives "CLS" plus fields such as
        // "CLS_<member>_". The same pairing repeats for FCP, LCP, TBT, TTFB and TTI.
        AddEnumNumericDimension("CLS", typeof(MetricStatus), "Performance");
        AddNumericDimension("FCP", "FCP", "", group: "Performance");
        AddEnumNumericDimension("FCP", typeof(MetricStatus), "Performance");
        AddNumericDimension("LCP", "LCP", "", group: "Performance");
        AddEnumNumericDimension("LCP", typeof(MetricStatus), "Performance");
        AddNumericDimension("TBT", "TBT", "", group: "Performance");
        AddEnumNumericDimension("TBT", typeof(MetricStatus), "Performance");
        AddNumericDimension("TTFB", "TTFB", "", group: "Performance");
        AddEnumNumericDimension("TTFB", typeof(MetricStatus), "Performance");
        AddNumericDimension("TTI", "TTI", "", group: "Performance");
        AddEnumNumericDimension("TTI", typeof(MetricStatus), "Performance");
        // Unlike the metrics above, the combined score field gets no per-status breakdown.
        AddNumericDimension("PerformanceScores", "Web Vitals", "", group: "Performance");

        // on-page dimensions
        AddNumericDimension("Header1Indentifcation", "H1 Identification", "", "On Page");
        AddNumericDimension("TitleIndentifcation", "Title Identification", "", "On Page");
        AddNumericDimension("MetaDescriptionIndentifcation", "Meta Description Identification", "", "On Page");
        AddNumericDimension("DuplicateContentByType", "Duplicate Content by Type", "", group: "On Page");
        AddNumericDimension("Header1Length", "H1 Length", "", "On Page");
        AddNumericDimension("TitleLength", "Title Length", "", "On Page");
        AddNumericDimension("MetaDescriptionLength", "Meta Description Length", "", "On Page");


        // hints
        AddNumericDimension("AuditHints", "Audit Hints", group: "Hints");
        AddNumericDimension("AuditHintsByImportance", "Audit Hints by Importance", group: "Hints");
        AddNumericDimension("AuditHintsByType", "Audit Hints by Type", group: "Hints");
        // The list field goes through AddDimension rather than AddNumericDimension, so it is the
        // one non-numeric member of each category's set of four.
        AddDimension("AuditHintsList", "Audit Hints List", "Hints");

        AddNumericDimension("SeoHints", "SEO Hints", group: "Hints");
        AddNumericDimension("SeoHintsByImportance", "SEO Hints by Importance", group: "Hints");
        AddNumericDimension("SeoHintsByType", "SEO Hints by Type", group: "Hints");
        AddDimension("SeoHintsList", "SEO Hints List", "Hints");

        AddNumericDimension("PerformanceHints", "Performance Hints", group: "Hints");
        AddNumericDimension("PerformanceHintsByImportance", "Performance Hints by Importance", group: "Hints");
        AddNumericDimension("PerformanceHintsByType", "Performance Hints by Type", group: "Hints");
        AddDimension("PerformanceHintsList", "Performance Hints List", "Hints");

        AddNumericDimension("InternalHints", "Internal URLs Hints", group: "Hints");
        AddNumericDimension("InternalHintsByImportance", "Internal URLs Hints by Importance", group: "Hints");
        AddNumericDimension("InternalHintsByType", "Internal URLs Hints by Type", group: "Hints");
        AddDimension("InternalHintsList", "Internal URLs Hints List", "Hints");

        AddNumericDimension("LinksHints", "Links Hints", group: "Hints");
        AddNumericDimension("LinksHintsByImportance", "Links Hints by Importance", group: "Hints");
        AddNumericDimension("LinksHintsByType", "Links Hints by Type", group: "Hints");
        AddDimension("LinksHintsList", "Links Hints List", "Hints");

        AddNumericDimension("AccessibilityHints", "Accessibility Hints", group: "Hints");
        AddNumericDimension("AccessibilityHintsByImportance", "Accessibility Hints by Importance", group: "Hints");
        AddNumericDimension("AccessibilityHintsByType", "Accessibility Hints by Type", group: "Hints");
        AddDimension("AccessibilityHintsList", "Accessibility Hints List", "Hints");

        AddNumericDimension("IndexabilityHints", "Indexability Hints", group: "Hints");
        AddNumericDimension("IndexabilityHintsByImportance", "Indexability Hints by Importance", group: "Hints");
        AddNumericDimension("IndexabilityHintsByType", "Indexability Hints by Type", group: "Hints");
        AddDimension("IndexabilityHintsList", "Indexability Hints List", "Hints");

        AddNumericDimension("DuplicateContentHints", "Duplicate Content Hints", group: "Hints");
        AddNumericDimension("DuplicateContentHintsByImportance", "Duplicate Content Hints by Importance", group: "Hints");
        AddNumericDimension("DuplicateContentHintsByType", "Duplicate Content Hints by Type", group: "Hints");
        AddDimension("DuplicateContentHintsList", "Duplicate Content Hints List", "Hints");

        AddNumericDimension("SocialHints", "Social Hints", group: "Hints");
        AddNumericDimension("SocialHintsByImportance", "Social Hints by Importance", group: "Hints");
        AddNumericDimension("SocialHintsByType", "Social Hints by Type", group: "Hints");
        AddDimension("SocialHintsList", "Social Hints List", "Hints");

        AddNumericDimension("OnPageHints", "On Page Hints", group: "Hints");
        AddNumericDimension("OnPageHintsByImportance", "On Page Hints by Importance", group: "Hints");
        AddNumericDimension("OnPageHintsByType", "On Page Hints by Type", group: "Hints");
        AddDimension("OnPageHintsList", "On Page Hints List", "Hints");

        AddNumericDimension("SecurityHints", "Security Hints", group: "Hints");
        AddNumericDimension("SecurityHintsByImportance", "Security Hints by Importance", group: "Hints");
        AddNumericDimension("SecurityHintsByType", "Security Hints by Type", group: "Hints");
        AddDimension("SecurityHintsList", "Security Hints List", "Hints");

        AddNumericDimension("MobileFriendlyHints", "Mobile Friendly Hints", group: "Hints");
        AddNumericDimension("MobileFriendlyHintsByImportance", "Mobile Friendly Hints by Importance", group: "Hints");
        AddNumericDimension("MobileFriendlyHintsByType", "Mobile Friendly Hints by Type", group: "Hints");
        AddDimension("MobileFriendlyHintsList", "Mobile Friendly Hints List", "Hints");

        AddNumericDimension("AmpHints", "AMP Hints", group: "Hints");
        AddNumericDimension("AmpHintsByImportance", "AMP Hints by Importance", group: "Hints");
        AddNumericDimension("AmpHintsByType", "AMP Hints by Type", group: "Hints");
        AddDimension("AmpHintsList", "AMP Hints List", "Hints");

        AddNumericDimension("InternationalHints", "International Hints", group: "Hints");
        AddNumericDimension("InternationalHintsByImportance", "International Hints by Importance", group: "Hints");
        AddNumericDimension("InternationalHintsByType", "International Hints by Type", group: "Hints");
        AddDimension("InternationalHintsList", "International Hints List", "Hints");

        AddNumericDimension("XmlSitemapsHints", "XML Sitemaps Hints", group: "Hints");
        AddNumericDimension("XmlSitemapsHintsByImportance", "XML Sitemaps Hints by Importance", group: "Hints");
        AddNumericDimension("XmlSitemapsHintsByType", "XML Sitemaps Hints by Type", group: "Hints");
        AddDimension("XmlSitemapsHintsList", "XML Sitemaps Hints List", "Hints");

        AddNumericDimension("TrafficHints", "Search Traffic Hints", group: "Hints");
        AddNumericDimension("TrafficHintsByImportance", "Search Traffic Hints by Importance", group: "Hints");
        AddNumericDimension("TrafficHintsByType", "Search Traffic Hints by Type", group: "Hints");
        AddDimension("TrafficHintsList", "Search Traffic Hints List", "Hints");
        // These two fields are not tied to any single hint category. They follow the last category
        // and close the Hints group.
        AddDimension("HintImportance", "Hint Importance", "Hints");
        AddDimension("HintType", "Hint Type", "Hints");
    }

    /// <summary>
    /// Expands one metric into a numeric field per member of the given type, all under the same
    /// group. Enum.GetNames throws if the type is not an enum, and an enum with no members adds
    /// nothing.
    /// </summary>
    private void AddEnumNumericDimension(string namePrefix, Type enumues, string group)
    {
        // Names come back in the enum's declaration order, so the fields are added in that order
        // too. Reordering or renaming members changes the field names built here.
        foreach (var value in Enum.GetNames(enumues))
        {
            // The raw member name goes into the field name, and the split form goes only into the
            // label. For prefix "TTFB" the label is "TTFB - " followed by the split name, while
            // the field name keeps the member name unchanged.
            var display = value.SplitCamelCase();

            // important to have a trailing underscore, to prevent field name mismatch that can confuse Data Studio
            AddNumericDimension(namePrefix + "_" + value + "_", namePrefix + " - " + display, group: group);
        }
    }
}
