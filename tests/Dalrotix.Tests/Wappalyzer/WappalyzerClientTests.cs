/*
 * Checks that stored applications, known only by StringHasher hashes of their names, map back to
 * catalogue entries in input order and are then grouped into the pre-audit categories.
 */
using Dalrotix.Common.Hashing;
using Dalrotix.Core.Wappalyzer;
using Xunit;

namespace Dalrotix.Tests.Wappalyzer;

public sealed class WappalyzerClientTests
{
    [Fact]
    public void Stored_applications_map_to_the_catalogue_and_group_into_the_pre_audit_categories()
    {
        var stored = new[] { "WordPress", "Nginx", "React", "Shopify" }
            .Select(name => new UrlWappalyzerApplication { ApplicationNameHash = StringHasher.Hash(name) })
            .ToList();

        var applications = WappalyzerClient.GetApplications(stored);
        var preAudit = WappalyzerClient.GetApplicationsForPreAudit(applications);

        Assert.Equal(["WordPress", "Nginx", "React", "Shopify"], applications.Select(a => a.Name));
        // CMS, Ecommerce, JavaScript Framework, Web Framework in that order; the web server is in none of them.
        Assert.Equal(["CMS", "Ecommerce", "JavaScript Framework"], preAudit.Categories.Select(c => c.Name));
        // Each kept category holds exactly one of the four applications, so Single succeeds; the
        // result follows category order, not input order.
        Assert.Equal(["WordPress", "Shopify", "React"], preAudit.Categories.Select(c => c.Applications.Single().Name));
    }
}
