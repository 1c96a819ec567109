/*
 * Round-trips one LinkStatsStruct through both stored forms, compressed bytes and hash entries,
 * and requires every count to come back unchanged.
 */
using Dalrotix.Core.WebsiteAuditor.Links.Caching;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

public class CompressedLinkStatsTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Every_count_survives_compression_and_the_hash_entries(bool useGzip)
    {
        // 300 does not fit in one byte, so the round trip also covers counts above 255.
        var stats = new LinkStatsStruct { HrefHash = 42, InternalInlinkCount = 300, InternalInlinkUrlCount = 2, JavaScriptLinkCount = 1 };

        // Decompress must be given the same useGzip flag that Compress was given.
        var decompressed = CompressedLinkStats.Decompress(CompressedLinkStats.Compress(stats, useGzip), useGzip);
        var fromEntries = CompressedLinkStats.FromHashEntries(CompressedLinkStats.ToHashEntries(stats));

        foreach (var copy in new[] { decompressed, fromEntries })
        {
            Assert.Equal((42L, 300, 2, 1), (copy.HrefHash, copy.InternalInlinkCount, copy.InternalInlinkUrlCount, copy.JavaScriptLinkCount));
        }
    }
}
