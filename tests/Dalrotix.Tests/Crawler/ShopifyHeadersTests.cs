using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Xunit;

namespace Dalrotix.Tests.Crawler;

public class ShopifyHeadersTests
{
    // Signature headers leave the custom headers and are kept on the audit; the expiry comes from the
    // Signature-Input's expires parameter, else 90 days from now; headers already held are not replaced.
    [Fact]
    public void SignatureHeadersMoveToTheAuditWithTheirExpiry()
    {
        var audit = new WebsiteAudit { ShopifySignature = "", ShopifySignatureInput = "", ShopifySignatureAgent = "" };
        audit.Settings.CustomHeaders =
        [
            new CustomHeader { Name = "signature", Value = "sig1=:abc:" },
            new CustomHeader { Name = "Signature-Input", Value = "sig1=(\"@authority\");created=1767225600;expires=1798761600;keyid=\"k\"" },
            new CustomHeader { Name = "Accept-Language", Value = "fr" },
        ];

        Assert.True(CrawlerHelper.ExtractShopifyHeaders(audit));
        Assert.Equal("sig1=:abc:", audit.ShopifySignature);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1798761600).LocalDateTime, audit.ShopifySignatureExpiresDate);
        Assert.Equal(["Accept-Language"], audit.Settings.CustomHeaders.Select(h => h.Name));

        audit.Settings.CustomHeaders = [new CustomHeader { Name = "Signature", Value = "other" }, new CustomHeader { Name = "Signature-Input", Value = "sig1=()" }];
        Assert.False(CrawlerHelper.ExtractShopifyHeaders(audit));
        Assert.Equal("sig1=:abc:", audit.ShopifySignature);
        Assert.Empty(audit.Settings.CustomHeaders);
    }

    [Fact]
    public void SignatureInputWithoutExpiryLastsNinetyDays()
    {
        var audit = new WebsiteAudit { ShopifySignatureInput = "" };
        audit.Settings.CustomHeaders = [new CustomHeader { Name = "Signature-Input", Value = "sig1=(\"@authority\");keyid=\"k\"" }];

        CrawlerHelper.ExtractShopifyHeaders(audit);

        Assert.InRange(audit.ShopifySignatureExpiresDate!.Value, DateTime.Now.AddDays(90).AddMinutes(-1), DateTime.Now.AddDays(90));
    }
}
