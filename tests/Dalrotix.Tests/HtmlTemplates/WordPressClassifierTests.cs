/*
 * Classifies minimal pages whose only signals are the URL path and the body class, using one
 * WordPressClassifier per test. The first test reuses a single classifier across two pages, so a
 * selector cached on the first page is in place when the second page is classified.
 */
using Dalrotix.Core.HtmlTemplates.Classifiers;
using Dalrotix.HtmlParser;
using Xunit;

namespace Dalrotix.Tests.HtmlTemplates;

public sealed class WordPressClassifierTests
{
    /// <summary>
    /// Wraps the body class around a one-paragraph page and parses it with
    /// QueryableHtmlDocumentFactory rather than the crawler's PageHtmlDocuments.
    /// </summary>
    private static string Classify(WordPressClassifier classifier, string path, string bodyClass) =>
        classifier.Classify(new Uri("https://example.com" + path),
            QueryableHtmlDocumentFactory.ToQueryableHtmlDocument($"<html><body class=\"{bodyClass}\"><p>x</p></body></html>".AsMemory(), null));

    // The selector cached from an earlier page is tried first; a miss still tries the template's other selectors.
    [Fact]
    public void A_page_matching_another_selector_than_the_cached_one_keeps_its_template()
    {
        var classifier = new WordPressClassifier();

        Assert.Equal(TemplateNames.HomePage, Classify(classifier, "/a", "home"));
        Assert.Equal(TemplateNames.HomePage, Classify(classifier, "/b", "page-template-home-page"));
    }

    [Fact]
    public void A_privacy_policy_page_is_classified_as_such()
    {
        Assert.Equal(TemplateNames.PrivacyPolicy,
            Classify(new WordPressClassifier(), "/privacy-policy/", "privacy-policy page-template-default page page-id-3"));
    }
}
