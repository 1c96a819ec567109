/*
 * Runs the spelling checker on text taken from a page the way the crawler takes it. The tests
 * check which words are flagged and how the errors split between the title, the meta description
 * and the body.
 */
using Dalrotix.Analysers.SpellChecker;
using Dalrotix.Core.Html;
using Dalrotix.HtmlParser.TextExtraction;
using Xunit;

namespace Dalrotix.Tests.Analysers;

public class SpellingCheckerTests
{
    [Fact]
    public void Misspelt_words_are_found_in_title_description_and_body_with_the_shipped_english_dictionary()
    {
        // The body text comes from real HTML through PageHtmlDocuments and TextExtractor, not from
        // a hand-built word list.
        var documents = new PageHtmlDocuments(Serilog.Core.Logger.None, PageHtmlDocuments.GetHtmlParserOptions(parseFullDocument: true));
        documents.AddResponseAndRenderedHtml("<html lang=\"en-GB\"><body><main><p>This recipie makes a lovely cake for the whole family.</p></main></body></html>");
        var text = new TextExtractor(Serilog.Core.Logger.None, new TextExtractorOptions()).ExtractText(documents.HtmlDocument).Text;

        using var checker = new SpellingChecker(Serilog.Core.Logger.None, new SpellingCheckerOptions());
        var result = checker.Check(new SpellCheckerDocument
        {
            LanguageCode = "en-GB",
            Title = "Teh best cake",
            MetaDescription = "A simple cake recipe",
            Text = text
        });

        // Ordinal order puts capitals first, so "Teh" (T is 84) sorts before "recipie" (r is 114),
        // whatever order the checker reports them in.
        Assert.Equal(["Teh", "recipie"], result.SpellingErrors!.Select(e => e.Word).Order(StringComparer.Ordinal));
        // Teh is in the title, nothing is wrong in "A simple cake recipe", and recipie is in the
        // body, which gives 1, 0 and 1.
        Assert.Equal(1, result.TitleSpellingErrors);
        Assert.Equal(0, result.DescriptionSpellingErrors);
        Assert.Equal(1, result.BodySpellingErrors);
    }

    [Fact]
    public void A_regional_page_language_is_checked_with_its_base_dictionary()
    {
        using var checker = new SpellingChecker(Serilog.Core.Logger.None, new SpellingCheckerOptions { UseHtmlDocumentLangForSpellings = true });
        // With an empty description and an empty body, the title is the only place an error can
        // come from.
        var result = checker.Check(new SpellCheckerDocument { LanguageCode = "en-GB", Title = "Teh best cake", MetaDescription = "", Text = [] });

        Assert.Equal("Teh", Assert.Single(result.SpellingErrors!).Word);
    }

    [Fact]
    public void Misspelt_words_followed_by_punctuation_are_found_in_title_description_and_body()
    {
        var documents = new PageHtmlDocuments(Serilog.Core.Logger.None, PageHtmlDocuments.GetHtmlParserOptions(parseFullDocument: true));
        documents.AddResponseAndRenderedHtml("<html lang=\"en-GB\"><body><main><p>This cake is a recipie, and a lovely one.</p></main></body></html>");
        var text = new TextExtractor(Serilog.Core.Logger.None, new TextExtractorOptions()).ExtractText(documents.HtmlDocument).Text;

        using var checker = new SpellingChecker(Serilog.Core.Logger.None, new SpellingCheckerOptions());
        // Each misspelling here sits against a comma or full stop (Teh., simpel, and recipie,), so
        // this checks that trailing punctuation does not hide them.
        var result = checker.Check(new SpellCheckerDocument { LanguageCode = "en-GB", Title = "The best cake, Teh.", MetaDescription = "A simpel, lovely cake.", Text = text });

        Assert.Equal(["Teh", "recipie", "simpel"], result.SpellingErrors!.Select(e => e.Word).Order(StringComparer.Ordinal));
        Assert.Equal((1, 1, 1), (result.TitleSpellingErrors, result.DescriptionSpellingErrors, result.BodySpellingErrors));
    }
}
