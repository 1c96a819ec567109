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
        Assert.Equal(["WordPress", "Shopify", "React"], preAudit.Categories.Select(c => c.Applications.Single().Name));
    }

    [Fact]
    public void Categories_carry_the_catalogue_names_in_priority_order()
    {
        var stored = new[] { "WordPress", "Nginx" }
            .Select(name => new UrlWappalyzerApplication { ApplicationNameHash = StringHasher.Hash(name) })
            .ToList();

        var byCategory = WappalyzerClient.GetApplicationsByCategory(WappalyzerClient.GetApplications(stored));

        // WordPress is in CMS and Blogs (priority 1), Nginx in Reverse proxies (7) and Web servers (8).
        Assert.Equal(["CMS", "Blogs", "Reverse proxies", "Web servers"], byCategory.Categories.Select(c => c.Name));
    }
}
