using Dalrotix.Analysers.StructuredData;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Core.Html;
using Xunit;

namespace Dalrotix.Tests.Analysers;

public class StructuredDataAnalyzerTests
{
    private const string Page = """
        <html><head><title>Cakes</title>
        <script type="application/ld+json">
        {"@context":"https://schema.org","@type":"BreadcrumbList","itemListElement":[
          {"@type":"ListItem","position":1,"name":"Home","item":"https://example.com/"},
          {"@type":"ListItem","position":2,"name":"Cakes","item":"https://example.com/cakes"}]}
        </script>
        <script type="application/ld+json">{"@context":"https://schema.org","@type":"Recipe","name":"Lemon cake",</script>
        </head><body><p>Cakes</p></body></html>
        """;

    [Fact]
    public void Crawled_page_json_ld_gives_breadcrumbs_features_and_a_broken_script_error()
    {
        var documents = new PageHtmlDocuments(Serilog.Core.Logger.None, PageHtmlDocuments.GetHtmlParserOptions(parseFullDocument: true));
        documents.AddResponseAndRenderedHtml(Page);
        var uri = new Uri("https://example.com/cakes");

        var results = new StructuredDataAnalyzer(Serilog.Core.Logger.None, new StructuredDataAnalyzerOptions())
            .Analyse(documents.HtmlDocument, uri, 42, true, null);

        // The list and its two items are valid; the cut-off script counts as one failed entity.
        Assert.Equal(4, results.Entities);
        Assert.Equal(3, results.PassedEntities);
        Assert.Equal(1, results.FailedEntities);
        Assert.Equal(1, results.SchemaValidationErrors);
        Assert.Contains(results.SchemaEntities, o => o.Error == ErrorType.JsonBroken && o.Format == VocabularyFormat.JsonLD);

        // The breadcrumb trail is a Google search feature and its names are collected in order.
        Assert.Equal(1, results.BreadcrumbEntities);
        Assert.Equal("Breadcrumb", Assert.Single(results.SearchFeatures).GoogleSearchFeature);
        Assert.Equal(["Home", "Cakes"], results.Breadcrumbs);
    }

    // An object whose schema type was cleared is grouped as Unknown; the results view still builds.
    [Fact]
    public void Results_html_builds_for_an_object_without_a_schema_type()
    {
        var untyped = new StructuredDataObject { SchemaType = null };
        var results = new StructuredDataAnalyzerResults { SearchFeatures = [], GraphEntities = [untyped], SchemaEntities = [untyped] };

        Assert.Contains("Unknown", StructuredDataTabBuilder.Build(results));
    }
}
