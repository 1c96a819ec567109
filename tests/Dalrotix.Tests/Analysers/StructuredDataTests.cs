/*
 * Parses schema.org microdata from HTML built as the crawler builds it, then validates it against
 * the schema.org vocabulary. The tests check the errors attached to the recipe object and its
 * properties. ParseAndValidate loads the vocabulary, parses, validates and returns the one object
 * found. The last two tests cover a nested untyped itemprop and how vocabulary labels are read
 * from JSON.
 */
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Analysers.StructuredData.Parser;
using Dalrotix.Analysers.StructuredData.SchemaOrg;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Core.Html;
using Dalrotix.HtmlParser.Abstractions;
using Xunit;

namespace Dalrotix.Tests.Analysers;

public class StructuredDataTests
{
    private static IQueryableHtmlDocument ParseAsCrawler(string html)
    {
        var documents = new PageHtmlDocuments(Serilog.Core.Logger.None, PageHtmlDocuments.GetHtmlParserOptions(parseFullDocument: true));
        documents.AddResponseAndRenderedHtml(html);
        return documents.HtmlDocument;
    }

    /// <summary>
    /// collectRecommendations turns the recommended-property check on or off, and the tests use it
    /// both ways.
    /// </summary>
    private static StructuredDataObject ParseAndValidate(string body, bool collectRecommendations)
    {
        // The crawler loads the schema.org vocabulary once before it analyses pages.
        Assert.True(SchemaJsonReader.BuildSchema(Serilog.Core.Logger.None));
        var uri = new Uri("https://example.com/recipe");
        var objects = new MicrodataParser(Serilog.Core.Logger.None, new MicrodataParserOptions { Uri = uri })
            .Parse(ParseAsCrawler($"<html><head><title>t</title></head><body>{body}</body></html>"));
        // Materialised once so that the objects handed to Validate are the same ones asserted on
        // below.
        var list = objects.ToList();
        new Validator(Serilog.Core.Logger.None, new ValidatorSettings { Uri = uri, CollectGoogleRecommnedations = collectRecommendations })
            .Validate(list, isAmp: false);
        return Assert.Single(list);
    }

    [Fact]
    public void Recipe_microdata_reports_missing_required_properties_and_text_where_an_entity_is_expected()
    {
        var recipe = ParseAndValidate("""
            <div itemscope itemtype="https://schema.org/Recipe">
              <img itemprop="image" src="https://example.com/cake.jpg">
              <span itemprop="author">Jane</span>
            </div>
            """, collectRecommendations: true);

        Assert.Equal("Recipe", recipe.SchemaType);
        Assert.Equal(VocabularyFormat.Microdata, recipe.Format);
        Assert.Equal("Recipe", recipe.GoogleSearchFeature);

        // name is required and absent; the recommended ones are collected when asked for. The
        // missing ones end up among the properties, as the report lists them.
        Assert.Contains(recipe.Properties, p => p.Name == "name" && p.Error == ErrorType.RequiredProperty);
        // cookTime is not in the markup; it is reported only because recommendations are collected
        // in this test.
        Assert.Contains(recipe.Properties, p => p.Name == "cookTime" && p.Error == ErrorType.RecommendedProperty);
        Assert.True(recipe.GoogleValidationErrors > 0);

        // author must be a Person or Organization, not plain text.
        Assert.Equal(ErrorType.TextWhereEntityExpected, recipe.FindProperty("author").Error);
        // image holds a URL and raises no error.
        Assert.Null(recipe.FindProperty("image").Error);
    }

    [Fact]
    public void Recommended_properties_are_not_reported_unless_collected()
    {
        var recipe = ParseAndValidate("""
            <div itemscope itemtype="https://schema.org/Recipe">
              <span itemprop="name">Cake</span>
              <img itemprop="image" src="https://example.com/cake.jpg">
            </div>
            """, collectRecommendations: false);

        // With name present and recommendations off, neither kind of missing-property error
        // appears, and GoogleValidationErrors stays 0.
        Assert.DoesNotContain(recipe.Properties, p => p.Error is ErrorType.RecommendedProperty or ErrorType.RequiredProperty);
        Assert.Equal(0, recipe.GoogleValidationErrors);
    }

    [Fact]
    public void Schema_vocabulary_flags_wrong_type_case_and_unknown_properties()
    {
        var recipe = ParseAndValidate("""
            <div itemscope itemtype="https://schema.org/recipe">
              <span itemprop="name">Cake</span>
              <span itemprop="flavour">Lemon</span>
            </div>
            """, collectRecommendations: false);

        // The type is written as recipe in lower case, and the error sits on the @type property.
        Assert.Equal(ErrorType.IncorrectTypeCase, recipe.FindProperty("@type").Error);
        // flavour is not a schema.org property, so it is marked invalid while the known name
        // passes.
        Assert.Equal(ErrorType.InvalidProperty, recipe.FindProperty("flavour").Error);
        Assert.Null(recipe.FindProperty("name").Error);
    }

    [Fact]
    public void Itemprops_inside_an_untyped_itemprop_are_read_once()
    {
        // This test stops after parsing: no Validator runs, so only the property list from
        // MicrodataParser is checked.
        Assert.True(SchemaJsonReader.BuildSchema(Serilog.Core.Logger.None));
        var recipe = Assert.Single(new MicrodataParser(Serilog.Core.Logger.None, new MicrodataParserOptions { Uri = new Uri("https://example.com/recipe") })
            .Parse(ParseAsCrawler("""
                <html><body><div itemscope itemtype="https://schema.org/Recipe">
                  <div itemprop="author"><span itemprop="name">Jane</span> <span itemprop="jobTitle">Baker</span></div>
                </div></body></html>
                """)));

        // author has itemprop but no itemscope, and its name and jobTitle each appear once among
        // the recipe's properties, not twice.
        Assert.Single(recipe.Properties, p => p.Name == "name");
        Assert.Single(recipe.Properties, p => p.Name == "jobTitle");
    }

    [Fact]
    public void Schema_nodes_keep_their_label_past_ignored_values_and_language_tags()
    {
        var json = """
            {"@graph":[
              {"@id":"schema:Cake","@type":"rdfs:Class","schema:isPending":true,"rdfs:label":"Cake"},
              {"@id":"schema:Pie","@type":"rdfs:Class","rdfs:label":{"@language":"en","@value":"Pie"}}]}
            """;

        // Load reads a vocabulary from a stream, here two classes written as an @graph.
        var vocabulary = SchemaJsonReader.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)), Serilog.Core.Logger.None);

        // Cake's label follows an isPending value and Pie's label is a language-tagged object, yet
        // both end up in Classes as Cake and Pie.
        Assert.Equal(["Cake", "Pie"], vocabulary.Classes.Keys.Order(StringComparer.Ordinal));
    }
}
