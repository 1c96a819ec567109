/*
 * Classifies a Shopify page by the classes on its body element, accepting both the
 * template-prefixed class and the bare one for each kind. Home is checked first, with the URI as
 * well, then product, collection, blog, article, page, account, search and cart, and the first
 * match wins. Unmatched pages default to Content Page, and no state is kept between calls.
 */
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.HtmlTemplates.Classifiers;

public class ShopifyClassifier : BaseClassifier
{
    private static readonly string[] HomeSelectors =
    {
        "body.template-index",
        "body.index"
    };

    /// <summary>
    /// Collection pages are reported as Product Category.
    /// </summary>
    private static readonly string[] ProductCategorySelectors =
    {
        "body.template-collection",
        "body.collection"
    };

    private static readonly string[] ProductSelectors =
    {
        "body.template-product",
        "body.product"
    };

    private static readonly string[] CustomerAccountSelectors =
    {
        "body.template-customers-login",
        "body.template-customers-register"
    };

    /// <summary>
    /// Cart pages are reported under the Checkout template name.
    /// </summary>
    private static readonly string[] CartSelectors =
    {
        "body.template-cart",
        "body.cart"
    };

    private static readonly string[] SearchSelectors =
    {
        "body.template-search",
        "body.search"
    };

    /// <summary>
    /// Both page classes map to Content Page, the same value as the fallback.
    /// </summary>
    private static readonly string[] PageSelectors =
    {
        "body.template-page",
        "body.page"
    };

    private static readonly string[] PostSelectors =
    {
        "body.template-article",
        "body.article"
    };

    private static readonly string[] BlogSelectors =
    {
        "body.template-blog",
        "body.blog"
    };

    public ShopifyClassifier() : base("Shopify")
    {
    }

    public override string Classify(Uri uri, IQueryableHtmlDocument dom)
    {
        if (IsHome(uri, dom, HomeSelectors))
        {
            return TemplateNames.HomePage;
        }

        // Order decides overlapping cases: a body with both product and collection classes is a
        // Product, and one with both blog and article classes is a Blog, not a Blog Post.
        if (IsTemplateByDomSelector(nameof(TemplateNames.Product), ProductSelectors, dom))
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

        if (IsTemplateByDomSelector(nameof(TemplateNames.ContentPage), PageSelectors, dom))
        {
            return TemplateNames.ContentPage;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.CustomerAccount), CustomerAccountSelectors, dom))
        {
            return TemplateNames.CustomerAccount;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.SearchResults), SearchSelectors, dom))
        {
            return TemplateNames.SearchResults;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.Checkout), CartSelectors, dom))
        {
            return TemplateNames.Checkout;
        }

        return TemplateNames.ContentPage;
    }
}
