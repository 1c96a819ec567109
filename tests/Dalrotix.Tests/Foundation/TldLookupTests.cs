using Dalrotix.Core.Utilities;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.Foundation;

public class TldLookupTests
{
    // The most specific bundled suffix wins, and List() holds it in the same dotted form, as UrlExtractor compares them.
    [Fact]
    public void LookupPicksTheLongestSuffixThatListHolds()
    {
        var tld = new TldLookup(Logger.None).Lookup(new Uri("https://shop.example.co.uk/page"));

        Assert.Equal(".co.uk", tld);
        Assert.Contains(tld, TldLookup.List());
        Assert.Equal(".com", new TldLookup(Logger.None).Lookup(new Uri("https://www.example.com/")));
    }
}
