/*
 * Gives a BigCommerce storefront page a template label by testing the body element's page-type
 * class against a fixed sequence of one-entry selector lists. The homepage is tested first, by URL
 * path and then by selector, and the first template that matches wins. A page that matches nothing
 * falls back to "Content Page". The base class stores each matching selector in SavedClassifier
 * under the key passed here, such as "ProductCategory". That key differs from the label returned,
 * such as "Product Category".
 */
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.HtmlTemplates.Classifiers;

public class BigCommerceClassifier : BaseClassifier
{
    public BigCommerceClassifier() : base("BigCommerce")
    {
    }

    public override string Classify(Uri uri, IQueryableHtmlDocument dom)
    {
        // The URL path takes priority over the DOM: a request for "/" or "/?page=2" returns
        // "Homepage" even when the body carries a product page-type class.
        if (IsHome(uri, dom, HomeSelectors))
        {
            return "Homepage";
        }

        // Each key passed to IsTemplateByDomSelector is a cache key for this classifier instance.
        // Renaming a key only changes what SavedClassifier stores, not the label returned.
        if (IsTemplateByDomSelector("Product", ProductSelectors, dom))
        {
            return "Product";
        }

        if (IsTemplateByDomSelector("ProductCategory", ProductCategorySelectors, dom))
        {
            return "Product Category";
        }

        if (IsTemplateByDomSelector("Blog", BlogSelectors, dom))
        {
            return "Blog";
        }

        if (IsTemplateByDomSelector("BlogPost", PostSelectors, dom))
        {
            return "Blog Post";
        }

        if (IsTemplateByDomSelector("ContentPage", PageSelectors, dom))
        {
            return "Content Page";
        }

        if (IsTemplateByDomSelector("CustomerAccount", CustomerAccountSelectors, dom))
        {
            return "Customer Account";
        }

        if (IsTemplateByDomSelector("SearchResults", SearchSelectors, dom))
        {
            return "Search Results";
        }

        // A cart page body class yields the label "Checkout", not "Cart".
        if (IsTemplateByDomSelector("Checkout", CartSelectors, dom))
        {
            return "Checkout";
        }

        // Pages whose body class matches none of the lists above are reported as content pages
        // rather than left unlabelled.
        return "Content Page";
    }

    /// <summary>
    /// Each list holds one selector. If more are added, any one of them matching counts, and the
    /// first match is cached under the list's key.
    /// </summary>
    private static readonly string[] HomeSelectors =
    [
        "body.page-type-default"
    ];

    private static readonly string[] ProductCategorySelectors =
    [
        "body.page-type-category"
    ];

    private static readonly string[] ProductSelectors =
    [
        "body.page-type-product"
    ];

    private static readonly string[] CustomerAccountSelectors =
    [
        "body.page-type-login"
    ];

    private static readonly string[] CartSelectors =
    [
        "body.page-type-cart"
    ];

    private static readonly string[] SearchSelectors =
    [
        "body.page-type-search"
    ];

    private static readonly string[] PageSelectors =
    [
        "body.page-type-page"
    ];

    private static readonly string[] PostSelectors =
    [
        "body.page-type-blog_post"
    ];

    private static readonly string[] BlogSelectors =
    [
        "body.page-type-blog"
    ];
}
