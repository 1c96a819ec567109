/*
 * Extends the WordPress classifier with WooCommerce shop templates. It tests product, product
 * category, account, search and cart body classes first, and hands any page that matches none of
 * them to the WordPress rules.
 */
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.HtmlTemplates.Classifiers;

public class WooCommerceClassifier : WordPressClassifier
{
    private static readonly string[] ProductCategorySelectors =
    {
        "body.tax-product_cat.woocommerce"
    };

    private static readonly string[] ProductSelectors =
    {
        "body.woocommerce.single-product",
    };

    private static readonly string[] CustomerAccountSelectors =
    {
        "body.woocommerce-account"
    };

    private static readonly string[] CartSelectors =
    {
        "body.woocommerce-cart"
    };

    private static readonly string[] SearchSelectors =
    {
        "body.woocommerce.search"
    };

    /// <summary>
    /// Uses the name-taking WordPress constructor so that WooCommerce, not WordPress, is passed as
    /// the name.
    /// </summary>
    public WooCommerceClassifier() : base("WooCommerce")
    {
    }

    public override string Classify(Uri uri, IQueryableHtmlDocument dom)
    {
        // Shop checks run before the base home check, so a home page that also carries the
        // single-product classes is reported as Product.
        if (IsTemplateByDomSelector(nameof(TemplateNames.Product), ProductSelectors, dom))
        {
            return TemplateNames.Product;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.ProductCategory), ProductCategorySelectors, dom))
        {
            return TemplateNames.ProductCategory;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.CustomerAccount), CustomerAccountSelectors, dom))
        {
            return TemplateNames.CustomerAccount;
        }
        
        // A plain search body without the woocommerce class falls through to the base rules.
        if (IsTemplateByDomSelector(nameof(TemplateNames.SearchResults), SearchSelectors, dom))
        {
            return TemplateNames.SearchResults;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.Checkout), CartSelectors, dom))
        {
            return TemplateNames.Checkout;
        }

        return base.Classify(uri, dom);
    }
}
