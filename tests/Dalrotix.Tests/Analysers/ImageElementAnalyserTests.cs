/*
 * Parses one page as the crawler does and checks which img elements the alt-text analysis counts.
 * It also checks that the analyser returns null when alt text is switched off.
 */
using Dalrotix.Analysers.Html;
using Dalrotix.Core.Html;
using Xunit;

namespace Dalrotix.Tests.Analysers;

public class ImageElementAnalyserTests
{
    [Fact]
    public void Alt_text_is_counted_only_on_content_images()
    {
        // Parsed as a full document, the same way the other analyser tests parse pages.
        var documents = new PageHtmlDocuments(Serilog.Core.Logger.None, PageHtmlDocuments.GetHtmlParserOptions(parseFullDocument: true));
        documents.AddResponseAndRenderedHtml("""
            <html><body>
              <img src="/a.jpg" alt="A cake">
              <img src="/b.jpg" alt="  ">
              <img src="/c.jpg">
              <img src="/d.jpg" role="presentation">
              <img src="https://example.com/pixel.gif?id=1" width="1" height="1">
              <img src="data:image/gif;base64,R0lGOD">
              <img data-src="/lazy.jpg">
            </body></html>
            """);

        var results = new ImageElementAnalyser(Serilog.Core.Logger.None, new ImageElementOptions()).Analyse(documents.HtmlDocument);

        // Presentational images, tracking pixels, inline data images and images without a src are
        // left out; blank alt text counts as none.
        Assert.Equal(3, results.Total);
        Assert.Equal(1, results.WithAltText);
        Assert.Equal(2, results.WithoutAltText);
        // The counted images keep document order, and only the three ordinary src images remain.
        Assert.Equal(["/a.jpg", "/b.jpg", "/c.jpg"], results.Images.Select(i => i.GetAttribute("src")));

        // With AnalyseAltText off, the analyser returns null instead of empty results.
        Assert.Null(new ImageElementAnalyser(Serilog.Core.Logger.None, new ImageElementOptions { AnalyseAltText = false }).Analyse(documents.HtmlDocument));
    }
}
