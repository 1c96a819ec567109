/*
 * Adds two links to the same target from different parent pages, one followed and one nofollow.
 * The in-memory scheduler must report that target once, counted as having mixed incoming links.
 */
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Caching;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

public class LinkSchedulerInMemoryTests
{
    [Fact]
    public void A_target_with_followed_and_nofollow_links_is_flagged_as_mixed()
    {
        using var scheduler = new LinkSchedulerInMemory(Logger.None);

        // Both links share HrefHash 7, so they point at one target. Their different parent and
        // link-text hashes keep the second link from being treated as a repeat of the first.
        scheduler.AddIfNew(new Link { HrefHash = 7, ParentUrlHash = 1, HtmlNodeUrlTextHash = 11, IsNofollow = false }, false);
        scheduler.AddIfNew(new Link { HrefHash = 7, ParentUrlHash = 2, HtmlNodeUrlTextHash = 12, IsNofollow = true }, false);

        var stats = Assert.Single(scheduler.GetNewLinksFound());
        Assert.Equal(1, stats.IncomingLinksAreMixOfFollowAndNofollow);
    }
}
