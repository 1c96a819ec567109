using Dalrotix.Common.Hashing;
using Dalrotix.Common.Hashing.Uris;
using Xunit;

namespace Dalrotix.Tests.Foundation;

public class HashingTests
{
    // URL hashes are stored and compared across code paths that hash a string, a span or a
    // trimmed slice of the same text, so these must agree.
    [Fact]
    public void StringSpanAndTextHashesAgree()
    {
        const string url = "https://example.com/a#frag";
        var withoutFragment = url.AsSpan()[..url.IndexOf('#')];

        Assert.Equal(StringHasher.Hash("https://example.com/a"), StringHasher.Hash(withoutFragment));
        Assert.Equal(StringHasher.HashText("https://example.com/a"), StringHasher.Hash("https://example.com/a"));
        Assert.NotEqual(StringHasher.Hash("https://example.com/a"), StringHasher.Hash("https://example.com/A"));
        Assert.Equal(0, StringHasher.Hash((string?)null));
        Assert.NotEqual(StringHasher.JoinHashes(1, 2), StringHasher.JoinHashes(2, 1));
    }

    // The packed key puts host, leading segments and tail in fixed slots: URLs on one host share
    // the host slot, and text without a scheme is keyed as host/path.
    [Fact]
    public void PackedUrlKeysShareTheHostSlot()
    {
        var generator = new FixedLayoutPackedUrlKeyGenerator(new Fnv1a16Hasher());

        var a = generator.ComputeKey("https://example.com/shop/shoes?size=9");
        var b = generator.ComputeKey("https://example.com/blog/post");
        var c = generator.ComputeKey("https://other.org/shop/shoes?size=9");

        Assert.Equal(a, generator.ComputeKey("https://example.com/shop/shoes?size=9"));
        Assert.Equal(a >> 48, b >> 48);
        Assert.NotEqual(a >> 48, c >> 48);
        Assert.Equal(a & 0xFFFFFFFFFFFF, c & 0xFFFFFFFFFFFF);
        Assert.Equal(generator.ComputeKey("https://example.com/shop"), generator.ComputeKey("example.com/shop"));
    }

    // Escaped UTF-8, '+' and characters outside the BMP canonicalise to one form, whether the
    // query has one parameter or several.
    [Fact]
    public void CanonicalQueriesKeepTheDecodedCharacters()
    {
        Assert.Equal("a=%C3%A9&b=1", QueryStringCanon.Canonicalize("?b=1&a=%C3%A9"));
        Assert.Equal("q=a%20b", QueryStringCanon.Canonicalize("?q=a+b"));
        Assert.Equal("q=%F0%9F%98%80", QueryStringCanon.Canonicalize("?q=\U0001F600"));
    }
}
