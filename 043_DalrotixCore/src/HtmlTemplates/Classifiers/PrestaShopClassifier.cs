/*
 * Classifies a PrestaShop page by its body id and reports at most one home page per classifier
 * instance. The first page whose path is the root, or whose body id is index, sets a flag and
 * returns Homepage. From then on the home test always fails, and such pages fall through to the id
 * checks and usually the Content Page default. The result for a page can therefore depend on which
 * pages were classified earlier on the same instance.
 */
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.HtmlTemplates.Classifiers;

public class PrestaShopClassifier : BaseClassifier
{
    /// <summary>
    /// Volatile, so a write made on one thread is seen by calls running on others; it is only ever
    /// set to true.
    /// </summary>
    private volatile bool _hasHomeAlreadyBeenFound;

    private static readonly string[] HomeSelectors =
    {
        "body#index"
    };

    private static readonly string[] ProductCategorySelectors =
    {
        "body#category",
    };

    private static readonly string[] ProductSelectors =
    {
        "body#product"
    };

    private static readonly string[] CustomerAccountSelectors =
    {
        "body#authentication"
    };

    private static readonly string[] CartSelectors =
    {
        "body#cart",
        "body#checkout"
    };

    private static readonly string[] SearchSelectors =
    {
        "body#search"
    };

    private static readonly string[] PageSelectors =
    {
        "body#cms"
    };

    private static readonly string[] BlogSelectors =
    {
        "body#module-prestablog-blog"
    };

    public PrestaShopClassifier() : base("PrestaShop")
    {
    }

    public override string Classify(Uri uri, IQueryableHtmlDocument dom)
    {
        if (IsHome(uri, dom))
        {
            _hasHomeAlreadyBeenFound = true;
            return TemplateNames.HomePage;
        }

        // Once the home flag is set, a root URL lands here and is judged only by its body id.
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

    private bool IsHome(Uri uri, IQueryableHtmlDocument dom)
    {
        if (_hasHomeAlreadyBeenFound)
        {
            return false;
        }

        // Example: / and /?id_lang=1 count as home by URL, while /en/ does not and must match
        // body#index instead.
        if (string.Equals(uri.PathAndQuery, "/", StringComparison.Ordinal) 
            || uri.PathAndQuery.StartsWith("/?", StringComparison.Ordinal))
        {
            return true;
        }

        return IsTemplateByDomSelector("Home", HomeSelectors, dom);
    }
}
