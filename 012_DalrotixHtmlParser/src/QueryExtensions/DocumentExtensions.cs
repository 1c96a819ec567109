using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;

namespace Dalrotix.HtmlParser.QueryExtensions;

/// <summary>
/// Reads the body of a parsed page: images and pagination.
/// </summary>
public static class DocumentExtensions
{
    /// <summary>
    /// Containers that sites use for page-number navigation.
    /// </summary>
    private const string PaginationSelector =
        "nav[aria-label*='pagination' i], [role='navigation'][aria-label*='pagination' i], " +
        "[class*='pagination' i], [class*='pager' i], [class~='page-numbers' i], [id*='pagination' i]";

    public static IElement Body(this IQueryableHtmlDocument document) => document?.Document?.Body;

    public static IHtmlCollection<IElement> Images(this IQueryableHtmlDocument document) => document.QuerySelectorAll("img");

    /// <summary>
    /// Elements that look like pagination, outermost only (an element inside another candidate is
    /// not listed again).
    /// </summary>
    public static List<IElement> FindPaginationCandidates(this IQueryableHtmlDocument document)
    {
        var candidates = new List<IElement>();
        var body = document?.Document?.Body;
        if (body == null)
        {
            return candidates;
        }

        foreach (var element in body.QuerySelectorAll(PaginationSelector))
        {
            if (!candidates.Any(c => element.GetAncestors().Contains(c)))
            {
                candidates.Add(element);
            }
        }

        return candidates;
    }

    /// <summary>
    /// True when any candidate holds a link with an href.
    /// </summary>
    public static bool HasPaginationWithLinks(this List<IElement> candidates)
        => candidates != null && candidates.Any(c => c.QuerySelector("a[href]") != null);

    /// <summary>
    /// True when the page declares rel="next" or rel="prev" links.
    /// </summary>
    public static bool HasNextPrevPagination(this IQueryableHtmlDocument document)
        => document.QuerySelector("link[rel~='next' i][href], link[rel~='prev' i][href], link[rel~='previous' i][href]") != null;
}
