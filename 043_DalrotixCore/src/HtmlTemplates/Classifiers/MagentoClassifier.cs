/*
 * Classifies a Magento page into a template name by testing its body classes against fixed
 * selector lists in priority order. Home comes first and also receives the URI. After it come
 * product, product category, blog index, blog category, blog post, CMS page, account, search and
 * cart, and the first match decides. Anything unmatched counts as a content page. The classifier
 * holds no state of its own between calls.
 */
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.HtmlTemplates.Classifiers;

internal class MagentoClassifier : BaseClassifier
{
    private static readonly string[] HomeSelectors =
    {
        "body.cms-home",
        "body.index"
    };

    private static readonly string[] ProductCategorySelectors =
    {
        "body.page-products"
    };

    private static readonly string[] ProductSelectors =
    {
        "body.catalog-product-view",
        "body.page-product-configurable"
    };

    private static readonly string[] CustomerAccountSelectors =
    {
        "body.customer-account-login",
        "body.customer-account-create"
    };

    /// <summary>
    /// The cart page selector is mapped to the Checkout template, not to a separate cart name.
    /// </summary>
    private static readonly string[] CartSelectors =
    {
        "body.checkout-cart-index"
    };

    private static readonly string[] SearchSelectors =
    {
        "body.catalogsearch-result-index"
    };

    private static readonly string[] PageSelectors =
    {
        "body.cms-page-view"
    };

    private static readonly string[] PostSelectors =
    {
        "body.blog-page"
    };

    private static readonly string[] BlogSelectors =
    {
        "body.blog-index-index"
    };

    private static readonly string[] BlogCategorySelectors =
    {
        "body.blog-page-list"
    };

    public MagentoClassifier() : base("Magento")
    {
    }

    public override string Classify(Uri uri, IQueryableHtmlDocument dom)
    {
        if (IsHome(uri, dom, HomeSelectors))
        {
            return TemplateNames.HomePage;
        }

        // Product is tested before category, so a body carrying both catalog-product-view and
        // page-products comes out as Product.
        if (IsTemplateByDomSelector(nameof(TemplateNames.Product), ProductSelectors, dom))
        {
            return TemplateNames.Product;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.ProductCategory), ProductCategorySelectors, dom))
        {
            return TemplateNames.ProductCategory;
        }

        // The blog index and blog list checks run before the blog post check, so a listing body
        // that also carries blog-page is reported as Blog or Blog Category.
        if (IsTemplateByDomSelector(nameof(TemplateNames.Blog), BlogSelectors, dom))
        {
            return TemplateNames.Blog;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.BlogCategory), BlogCategorySelectors, dom))
        {
            return TemplateNames.BlogCategory;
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
