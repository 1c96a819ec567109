/*
 * Checks that AddValue builds nested objects from dotted paths and that GetValue reads a leaf back
 * through the same dotted path.
 */
using System.Text.Json.Nodes;
using Dalrotix.Core.Extensions;
using Xunit;

namespace Dalrotix.Tests.Foundation;

public class JsonObjectExtensionsTests
{
    // Dotted paths that share their first segments collect under one parent object.
    [Fact]
    public void PathsSharingAParentAccumulateUnderIt()
    {
        var json = new JsonObject();

        json.AddValue("crawl.limit", 10);
        json.AddValue("crawl.depth", 3);
        json.AddValue("crawl.robots.obey", true);
        json.AddValue("crawl.robots.agent", "bot");

        // The expected text also fixes key order, since JsonObject keeps insertion order: limit
        // before depth, and obey before agent.
        Assert.Equal("""{"crawl":{"limit":10,"depth":3,"robots":{"obey":true,"agent":"bot"}}}""", json.ToJsonString());
        Assert.Equal(3, json.GetValue<int>("crawl.depth"));
        Assert.Equal("bot", json.GetValue<string>("crawl.robots.agent"));
    }
}
