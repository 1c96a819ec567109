/*
 * Assigns a template name to a parsed page, mostly by testing CSS selectors for body classes
 * against the DOM. Classify checks the home rule first, using the URI and HomeSelectors, then
 * tries each selector group in a fixed order and returns the first match. Each group is a static
 * array shared by all instances, and unmatched pages fall back to ContentPage.
 */
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.HtmlTemplates.Classifiers;

public class WordPressClassifier : BaseClassifier
{
    private static readonly string[] HomeSelectors =
    {
        "body.page-template-home-page",
        "body.home"
    };

    private static readonly string[] SearchSelectors =
    {
        "body.search"
    };

    private static readonly string[] PrivacyPolicySelectors =
    {
        "body.privacy-policy"
    };

    private static readonly string[] PageSelectors =
    {
        "body.page"
    };

    private static readonly string[] PostSelectors =
    {
        "body.single-post"
    };

    private static readonly string[] BlogSelectors =
    {
        "body.blog"
    };

    private static readonly string[] BlogCategorySelectors = 
    {
		"body.category"
    };

    private static readonly string[] BlogAuthorSelectors = 
    {
		"body.author"
    };

    private static readonly string[] BlogTagSelectors =
    {
        "body.tag"
    };

    private static readonly string[] BlogDateSelectors =
    {
        "body.date"
    };

    private static readonly string[] TermSelectors =
    {
        "body.term"
    };
    
    /// <summary>
    /// Uses "WordPress" as the name handed to the base class.
    /// </summary>
    public WordPressClassifier() : this("WordPress")
    {
    }

    public WordPressClassifier(string name): base(name)
    {
    }

    /// <summary>
    /// The order of the checks is the priority, because the first match returns at once.
    /// </summary>
    public override string Classify(Uri uri, IQueryableHtmlDocument dom)
    {
        if (IsHome(uri, dom, HomeSelectors))
        {
            return TemplateNames.HomePage;
        }
        
        if (IsTemplateByDomSelector(nameof(TemplateNames.Blog), BlogSelectors, dom))
        {
            return TemplateNames.Blog;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.BlogPost), PostSelectors, dom))
        {
            return TemplateNames.BlogPost;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.BlogCategory), BlogCategorySelectors, dom))
        {
            return TemplateNames.BlogCategory;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.BlogTag), BlogTagSelectors, dom))
        {
            return TemplateNames.BlogTag;
        }

        if (IsTemplateByDomSelector("Term", TermSelectors, dom))
        {
            return TemplateNames.BlogTerm;
        }

        if (IsTemplateByDomSelector("Author", BlogAuthorSelectors, dom))
        {
            return TemplateNames.AuthorTag;
        }

        if (IsTemplateByDomSelector("Date", BlogDateSelectors, dom))
        {
            return TemplateNames.DateArchive;
        }

        // The privacy check runs before the generic page check, so a body carrying both
        // privacy-policy and page classes yields PrivacyPolicy rather than ContentPage.
        if (IsTemplateByDomSelector(nameof(TemplateNames.PrivacyPolicy), PrivacyPolicySelectors, dom))
        {
            return TemplateNames.PrivacyPolicy;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.ContentPage), PageSelectors, dom))
        {
            return TemplateNames.ContentPage;
        }

        // This check comes after the page check, so a body with both search and page classes
        // returns ContentPage.
        if (IsTemplateByDomSelector(nameof(TemplateNames.SearchResults), SearchSelectors, dom))
        {
            return TemplateNames.SearchResults;
        }

        // A page that matches none of the groups gets the same result as a matched content page.
        return TemplateNames.ContentPage;
    }
}
