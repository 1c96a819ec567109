// Stands in for IPage.EnableDocumentResponseInterceptionAsync / DisableDocumentResponseInterceptionAsync of the patched
// PuppeteerSharp build that 043's Chrome/Cdp/NetworkRequestRecordCollector was written against (PuppeteerSharp 25.x has no
// such members): the page's session pauses document responses (Fetch.enable with one Document/Response pattern), so the
// collector can see a main-frame response's status before the browser follows it; disabling ends the Fetch interception.
namespace PuppeteerSharp;

public static class DocumentResponseInterceptionExtensions
{
    public static Task EnableDocumentResponseInterceptionAsync(this IPage page)
        => page.Client.SendAsync("Fetch.enable", new
        {
            patterns = new[] { new { urlPattern = "*", resourceType = "Document", requestStage = "Response" } }
        });

    public static Task DisableDocumentResponseInterceptionAsync(this IPage page)
        => page.Client.SendAsync("Fetch.disable");
}
