/*
 * Classifies a Wix page mostly by data-hook attributes inside the body, with URL rules for home
 * and product pages. Home is decided by path alone and only once per instance, because a flag set
 * on the first hit makes later root URLs fall through. Product is tried next by path or DOM, then
 * category, blog, post and search. Anything else is a Content Page.
 */
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.HtmlTemplates.Classifiers;

public class WixClassifier : BaseClassifier
{
    private volatile bool _hasHomeAlreadyBeenFound;

    private static readonly string[] ProductCategorySelectors =
    {
        "body div[data-hook='product-list-wrapper']",
    };

    private static readonly string[] ProductSelectors =
    {
        "body div[data-hook='product-page']",
    };

    private static readonly string[] SearchSelectors =
    {
        "body .search-results-list"
    };

    private static readonly string[] PostSelectors =
    {
        "body div[data-hook='post-description']"
    };

    private static readonly string[] BlogSelectors =
    {
        "body.blog-al-active"
    };

    public WixClassifier() : base("Wix")
    {
    }

    public override string Classify(Uri uri, IQueryableHtmlDocument dom)
    {
        if (IsHome(uri))
        {
            _hasHomeAlreadyBeenFound = true;
            return TemplateNames.HomePage;
        }

        // Product comes before category, so a page carrying both data hooks is a Product.
        if (IsProduct(uri, dom))
        {
            return TemplateNames.Product;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.ProductCategory), ProductCategorySelectors, dom))
        {
            return TemplateNames.ProductCategory;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.Blog), BlogSelectors, dom))
        {
            return TemplateNames.Blog;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.BlogPost), PostSelectors, dom))
        {
            return TemplateNames.BlogPost;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.SearchResults), SearchSelectors, dom))
        {
            return TemplateNames.SearchResults;
        }

        return TemplateNames.ContentPage;
    }

    private bool IsProduct(Uri uri, IQueryableHtmlDocument dom)
    {
        // Example: /product-page/red-mug counts as a product without touching the DOM; other paths
        // need the product-page data hook.
        if (uri.PathAndQuery.StartsWith("/product-page/", StringComparison.Ordinal))
        {
            return true;
        }

        return IsTemplateByDomSelector(nameof(TemplateNames.Product), ProductSelectors, dom);
    }

    /// <summary>
    /// No selector is consulted here, so a home page served at a path such as /home is never
    /// reported as Homepage.
    /// </summary>
    private bool IsHome(Uri uri)
    {
        if (_hasHomeAlreadyBeenFound)
        {
            return false;
        }

        if (string.Equals(uri.PathAndQuery, "/", StringComparison.Ordinal)
            || uri.PathAndQuery.StartsWith("/?", StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }
}
