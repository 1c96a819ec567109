/*
 * Finds a page's breadcrumb trail in its structured data and stores it on a UrlResource. Parse
 * runs StructuredDataHtmlParser over the page HTML. GetBreadcrumbs then walks each found object
 * recursively and passes every BreadcrumbList to the StructuredDataAnalyzer, which appends to the
 * shared _breadcrumbs list. Only the first top-level object that yields any breadcrumbs is used.
 * The _breadcrumbs field is reset on each call and shared between both methods, so one instance
 * must not run Parse concurrently.
 */
using Serilog;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Analysers.StructuredData.Parser;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Urls;
using ValidatorSettings = Dalrotix.Analysers.StructuredData.Validation.ValidatorSettings;

namespace Dalrotix.Core.Breadcrumbs;

public class BreadCrumbParser
{
    private readonly ILogger _logger;

    private readonly RepeatedEventLog _repeatedEvents;

    private readonly StructuredDataAnalyzer _structuredDataAnalyzer;

    /// <summary>
    /// Scratch list for the current Parse call, filled through recursion.
    /// </summary>
    private List<string> _breadcrumbs;

    internal StructuredDataAnalyzer StructuredDataAnalyzerForDiagnostics => _structuredDataAnalyzer;

    public BreadCrumbParser(ILogger logger, RepeatedEventLog repeatedEvents = null)
    {
        _logger = logger.ForContext(GetType());
        _repeatedEvents = repeatedEvents;

        _structuredDataAnalyzer = new StructuredDataAnalyzer(logger, new StructuredDataAnalyzerOptions
        {
            CollectBreadcrumbs = true
        }, repeatedEvents);
    }

    public void Parse(CrawledPage page, UrlResource urlResource)
    {
        if (!page.HasHtml)
        {
            return;
        }

        // Reset so crumbs from the previous page do not leak into this one.
        _breadcrumbs = [];

        var validatorSettings = new ValidatorSettings
        {
            CollectGoogleRecommnedations = false,
            UrlHash = page.UriHash,
            TemplateNumber = 0,
            Uri = page.Uri,
            RepeatedEvents = _repeatedEvents
        };

        var structuredDataParser = new StructuredDataHtmlParser(_logger, validatorSettings);

        var foundObjects = structuredDataParser.Parse(page.Data.HtmlDocument.HtmlDocument, out _);
        foreach (var foundObject in foundObjects)
        {
            GetBreadcrumbs(foundObject);
            // Stops at the first top-level object that produced crumbs; later objects are never
            // searched.
            if (_breadcrumbs.Count > 0)
            {
                break;
            }
        }

        // Pages without breadcrumbs leave the UrlResource's breadcrumb fields untouched.
        if (_breadcrumbs.Count == 0)
        {
            return;
        }

        // For example, ["Home", "Shoes", "Boots"] gives Breadcrumb "Home/Shoes/Boots",
        // BreadcrumbEnd "Boots" and BreadcrumbDepth 3.
        urlResource.Breadcrumb = string.Join("/", _breadcrumbs);
        urlResource.BreadcrumbEnd = _breadcrumbs[^1];
        urlResource.BreadcrumbDepth = _breadcrumbs.Count;
    }

    private void GetBreadcrumbs(StructuredDataObject @object)
    {
        // The match is ordinal and case-sensitive. A matching object's own properties are not
        // searched further.
        if (!string.IsNullOrEmpty(@object?.SchemaType) && @object.SchemaType.Equals("BreadcrumbList", StringComparison.Ordinal))
        {
            _structuredDataAnalyzer.AddBreadcrumbs(_breadcrumbs, @object);
            return;
        }


        if (@object?.Properties == null)
        {
            return;
        }

        // Each BreadcrumbList found under the same top-level object appends to the same list, so
        // several of them combine into one trail.
        foreach (var objectProperty in @object.Properties.Where(p => p.Object != null))
        {
            GetBreadcrumbs(objectProperty.Object);
        }
    }
}
