using Dalrotix.Core.Crawler;
using Xunit;

namespace Dalrotix.Tests.Crawler;

public class ResponseCookieTests
{
    // A crawled response's Set-Cookie header: one cookie per line, several on one line split at commas but not at the
    // comma of an Expires date, attributes kept, a cookie without a name dropped.
    [Fact]
    public void SetCookieHeaderYieldsNamedCookiesWithAttributes()
    {
        var header = "session=abc; Path=/; HttpOnly\n" +
                     "prefs=dark; Expires=Wed, 21 Oct 2037 07:28:00 GMT; Domain=example.com, theme=blue; Secure\n" +
                     "=nameless; Path=/";

        var cookies = BaseHttpWebResponseWrapper.GetCookies(header);

        Assert.Equal(["session", "prefs", "theme"], cookies.Select(c => c.Name));
        Assert.True(cookies["session"]!.HttpOnly);
        Assert.Equal("/", cookies["session"]!.Path);
        Assert.Equal("example.com", cookies["prefs"]!.Domain);
        Assert.Equal(new DateTime(2037, 10, 21, 7, 28, 0, DateTimeKind.Utc), cookies["prefs"]!.Expires.ToUniversalTime());
        Assert.Equal("blue", cookies["theme"]!.Value);
        Assert.True(cookies["theme"]!.Secure);
    }

    // The usual Strict-Transport-Security form, a space after each semicolon, sets every directive.
    [Fact]
    public void StrictTransportSecurityDirectivesAfterASpaceAreRead()
    {
        using var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("") };
        response.Headers.Add("Strict-Transport-Security", "max-age=31536000; includeSubDomains; preload");

        var wrapper = new Dalrotix.Core.Http.HttpClientResponseWrapper(response);

        Assert.Equal(31536000, wrapper.StrictTransportSecurityExpires);
        Assert.True(wrapper.StrictTransportSecurityIncludeSubdomains);
        Assert.True(wrapper.StrictTransportSecurityPreload);
    }

    // An OpenDocument Content-Type is typed OpenDocument, not Word for its "document" substring.
    [Fact]
    public void OpenDocumentContentTypeIsNotWord()
    {
        Assert.Equal(Dalrotix.Core.Http.ContentType.OpenDocument,
            Dalrotix.Core.Http.ContentTypeSniffer.Sniff(Dalrotix.Core.Uris.UriSource.Root, "application/vnd.oasis.opendocument.text"));
    }
}
