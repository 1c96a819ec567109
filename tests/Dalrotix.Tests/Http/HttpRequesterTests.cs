/*
 * Checks that HttpRequester.GetString decodes a page by the charset its meta tag declares. A
 * loopback HttpListener answers one request with a Latin-1 body, and the test asserts that the
 * returned content keeps the accented word intact.
 */
using System.Net;
using System.Text;
using Dalrotix.Core.Http;
using Dalrotix.WebsiteAuditor.Licensing;
using Xunit;

namespace Dalrotix.Tests.Http;

public sealed class HttpRequesterTests
{
    // No charset in the Content-Type header: the body's meta charset decides how it is decoded.
    [Fact]
    public void A_body_is_decoded_with_the_charset_of_its_meta_tag()
    {
        using var listener = new HttpListener();
        var url = TestServices.StartOnFreeLoopbackPort(listener);
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            // In Latin-1 the accented letter is the single byte 0xE9, which is not valid UTF-8 on
            // its own, so reading this body as UTF-8 would lose the letter and fail the assertion.
            var body = Encoding.Latin1.GetBytes("<html><head><meta charset=\"iso-8859-1\"></head><body>caf\u00e9</body></html>");
            context.Response.ContentType = "text/html";
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        });

        var response = HttpRequester.GetString(new Uri(url), new WebsiteAuditorConfiguration());

        Assert.Contains("caf\u00e9", response.Content);
    }
}
