/*
 * Maps a Ghost page to a template name from its body classes, testing in a fixed order: home, tag,
 * post, page, author. The first match wins, and a page that matches nothing is reported as a
 * content page.
 */
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.HtmlTemplates.Classifiers;

public class GhostClassifier : BaseClassifier
{
    private static readonly string[] HomeSelectors =
    {
        "body.home-template"
    };

    private static readonly string[] AuthorSelectors =
    {
        "body.author-template"
    };

    private static readonly string[] PageSelectors =
    {
        "body.page-template",
    };

    private static readonly string[] TagSelectors =
    {
        "body.tag-template"
    };

    private static readonly string[] PostSelectors = 
    {
        "body.post-template"
    };

    public GhostClassifier() : base("Ghost")
    {
    }

    public override string Classify(Uri uri, IQueryableHtmlDocument dom)
    {
        if (IsHome(uri, dom, HomeSelectors))
        {
            return TemplateNames.HomePage;
        }

        // Tag is tested before post and page, so a body carrying both tag-template and
        // post-template is reported as Blog Tag.
        if (IsTemplateByDomSelector(nameof(TemplateNames.BlogTag), TagSelectors, dom))
        {
            return TemplateNames.BlogTag;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.BlogPost), PostSelectors, dom))
        {
            return TemplateNames.BlogPost;
        }

        if (IsTemplateByDomSelector(nameof(TemplateNames.ContentPage), PageSelectors, dom))
        {
            return TemplateNames.ContentPage;
        }

        if (IsTemplateByDomSelector("Author", AuthorSelectors, dom))
        {
            return TemplateNames.AuthorTag;
        }

        // This fallback equals the value of the page-template branch, so the result does not show
        // whether that selector matched.
        return TemplateNames.ContentPage;
    }
}
