/*
 * Defines the Data Studio field schema for monitoring data: Build registers only numeric fields,
 * all in the "Hints" group, with an empty third argument each time. Sixteen hint categories get
 * four fields each, named with the category prefix followed by Critical, High, Medium or Low,
 * which gives sixty-four fields in call order. The category prefixes match those of
 * AuditDataSchemaBuilder's hint fields, except that Redirects appears only here and Social appears
 * only there.
 */
namespace Dalrotix.Core.Google.DataStudio.Schemas;

public class MonitoringDataSchemaBuilder : DataStudioSchema
{
    /// <summary>
    /// Every block keeps the same severity order (Critical, High, Medium, Low), so the fields of
    /// one category sit together in the registered order.
    /// </summary>
    protected override void Build()
    {
        // Audit hints come first. Field names are the prefix plus the severity, so "AuditHints"
        // with "Critical" gives "AuditHintsCritical".
        AddNumericDimension("AuditHintsCritical", "Audit Critical Hints", "", group: "Hints");
        AddNumericDimension("AuditHintsHigh", "Audit High Hints", "", group: "Hints");
        AddNumericDimension("AuditHintsMedium", "Audit Medium Hints", "", group: "Hints");
        AddNumericDimension("AuditHintsLow", "Audit Low Hints", "", group: "Hints");

        // Display names put the severity between the category label and "Hints", as in "SEO
        // Critical Hints".
        AddNumericDimension("SeoHintsCritical", "SEO Critical Hints", "", group: "Hints");
        AddNumericDimension("SeoHintsHigh", "SEO High Hints", "", group: "Hints");
        AddNumericDimension("SeoHintsMedium", "SEO Medium Hints", "", group: "Hints");
        AddNumericDimension("SeoHintsLow", "SEO Low Hints", "", group: "Hints");

        // Performance follows SEO, in the same position it holds in the audit schema's hint list.
        AddNumericDimension("PerformanceHintsCritical", "Performance Critical Hints", "", group: "Hints");
        AddNumericDimension("PerformanceHintsHigh", "Performance High Hints", "", group: "Hints");
        AddNumericDimension("PerformanceHintsMedium", "Performance Medium Hints", "", group: "Hints");
        AddNumericDimension("PerformanceHintsLow", "Performance Low Hints", "", group: "Hints");

        // The Internal prefix is displayed as "Internal URLs", as in the audit schema.
        AddNumericDimension("InternalHintsCritical", "Internal URLs Critical Hints", "", group: "Hints");
        AddNumericDimension("InternalHintsHigh", "Internal URLs High Hints", "", group: "Hints");
        AddNumericDimension("InternalHintsMedium", "Internal URLs Medium Hints", "", group: "Hints");
        AddNumericDimension("InternalHintsLow", "Internal URLs Low Hints", "", group: "Hints");

        AddNumericDimension("LinksHintsCritical", "Links Critical Hints", "", group: "Hints");
        AddNumericDimension("LinksHintsHigh", "Links High Hints", "", group: "Hints");
        AddNumericDimension("LinksHintsMedium", "Links Medium Hints", "", group: "Hints");
        AddNumericDimension("LinksHintsLow", "Links Low Hints", "", group: "Hints");

        // For Accessibility and Indexability, the display label is the prefix word itself.
        AddNumericDimension("AccessibilityHintsCritical", "Accessibility Critical Hints", "", group: "Hints");
        AddNumericDimension("AccessibilityHintsHigh", "Accessibility High Hints", "", group: "Hints");
        AddNumericDimension("AccessibilityHintsMedium", "Accessibility Medium Hints", "", group: "Hints");
        AddNumericDimension("AccessibilityHintsLow", "Accessibility Low Hints", "", group: "Hints");

        AddNumericDimension("IndexabilityHintsCritical", "Indexability Critical Hints", "", group: "Hints");
        AddNumericDimension("IndexabilityHintsHigh", "Indexability High Hints", "", group: "Hints");
        AddNumericDimension("IndexabilityHintsMedium", "Indexability Medium Hints", "", group: "Hints");
        AddNumericDimension("IndexabilityHintsLow", "Indexability Low Hints", "", group: "Hints");

        // Duplicate content keeps the same prefix as the audit schema's DuplicateContentHints
        // fields.
        AddNumericDimension("DuplicateContentHintsCritical", "Duplicate Content Critical Hints", "", group: "Hints");
        AddNumericDimension("DuplicateContentHintsHigh", "Duplicate Content High Hints", "", group: "Hints");
        AddNumericDimension("DuplicateContentHintsMedium", "Duplicate Content Medium Hints", "", group: "Hints");
        AddNumericDimension("DuplicateContentHintsLow", "Duplicate Content Low Hints", "", group: "Hints");

        // Redirects sits where the audit schema places Social. The audit schema has no Redirects
        // fields at all.
        AddNumericDimension("RedirectsHintsCritical", "Redirects Critical Hints", "", group: "Hints");
        AddNumericDimension("RedirectsHintsHigh", "Redirects High Hints", "", group: "Hints");
        AddNumericDimension("RedirectsHintsMedium", "Redirects Medium Hints", "", group: "Hints");
        AddNumericDimension("RedirectsHintsLow", "Redirects Low Hints", "", group: "Hints");

        // From On Page onward, the order matches the audit schema except for Mobile Friendly,
        // which here comes after XML Sitemaps rather than before AMP.
        AddNumericDimension("OnPageHintsCritical", "On Page Critical Hints", "", group: "Hints");
        AddNumericDimension("OnPageHintsHigh", "On Page High Hints", "", group: "Hints");
        AddNumericDimension("OnPageHintsMedium", "On Page Medium Hints", "", group: "Hints");
        AddNumericDimension("OnPageHintsLow", "On Page Low Hints", "", group: "Hints");

        // Security follows On Page, as it does in the audit schema.
        AddNumericDimension("SecurityHintsCritical", "Security Critical Hints", "", group: "Hints");
        AddNumericDimension("SecurityHintsHigh", "Security High Hints", "", group: "Hints");
        AddNumericDimension("SecurityHintsMedium", "Security Medium Hints", "", group: "Hints");
        AddNumericDimension("SecurityHintsLow", "Security Low Hints", "", group: "Hints");

        // The Amp prefix is displayed in capitals as "AMP".
        AddNumericDimension("AmpHintsCritical", "AMP Critical Hints", "", group: "Hints");
        AddNumericDimension("AmpHintsHigh", "AMP High Hints", "", group: "Hints");
        AddNumericDimension("AmpHintsMedium", "AMP Medium Hints", "", group: "Hints");
        AddNumericDimension("AmpHintsLow", "AMP Low Hints", "", group: "Hints");

        AddNumericDimension("InternationalHintsCritical", "International Critical Hints", "", group: "Hints");
        AddNumericDimension("InternationalHintsHigh", "International High Hints", "", group: "Hints");
        AddNumericDimension("InternationalHintsMedium", "International Medium Hints", "", group: "Hints");
        AddNumericDimension("InternationalHintsLow", "International Low Hints", "", group: "Hints");

        // XML Sitemaps keeps the XmlSitemaps prefix, and the acronym is capitalised only in the
        // display names.
        AddNumericDimension("XmlSitemapsHintsCritical", "XML Sitemaps Critical Hints", "", group: "Hints");
        AddNumericDimension("XmlSitemapsHintsHigh", "XML Sitemaps High Hints", "", group: "Hints");
        AddNumericDimension("XmlSitemapsHintsMedium", "XML Sitemaps Medium Hints", "", group: "Hints");
        AddNumericDimension("XmlSitemapsHintsLow", "XML Sitemaps Low Hints", "", group: "Hints");

        // Mobile Friendly is the fifteenth block here, placed after XML Sitemaps, whereas the
        // audit schema puts it before AMP.
        AddNumericDimension("MobileFriendlyHintsCritical", "Mobile Friendly Critical Hints", "", group: "Hints");
        AddNumericDimension("MobileFriendlyHintsHigh", "Mobile Friendly High Hints", "", group: "Hints");
        AddNumericDimension("MobileFriendlyHintsMedium", "Mobile Friendly Medium Hints", "", group: "Hints");
        AddNumericDimension("MobileFriendlyHintsLow", "Mobile Friendly Low Hints", "", group: "Hints");

        // The last block uses the Traffic prefix with the display label "Search Traffic". Adding a
        // category means another four calls with a new prefix.
        AddNumericDimension("TrafficHintsCritical", "Search Traffic Critical Hints", "", group: "Hints");
        AddNumericDimension("TrafficHintsHigh", "Search Traffic High Hints", "", group: "Hints");
        AddNumericDimension("TrafficHintsMedium", "Search Traffic Medium Hints", "", group: "Hints");
        AddNumericDimension("TrafficHintsLow", "Search Traffic Low Hints", "", group: "Hints");
    }
}
