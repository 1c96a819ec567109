using Dalrotix.HtmlParser.Abstractions.Dom;

namespace Dalrotix.HtmlParser.TextExtraction;

/// <summary>
/// Finds the element that holds a page's main content.
/// </summary>
public static class HtmlContentElementExtractor
{
    /// <summary>
    /// The page's main element (main, role=main, or its only article); otherwise the element that
    /// directly holds the most paragraph text. Null when the body has no paragraphs.
    /// </summary>
    public static IElement GetContentElement(IElement body)
    {
        if (body == null)
        {
            return null;
        }

        var main = body.QuerySelector("main, [role='main' i]");
        if (main != null)
        {
            return main;
        }

        var articles = body.QuerySelectorAll("article");
        if (articles.Length == 1)
        {
            return articles[0];
        }

        var scores = new Dictionary<IElement, int>(ReferenceEqualityComparer.Instance);
        IElement best = null;
        var bestScore = 0;
        foreach (var paragraph in body.QuerySelectorAll("p"))
        {
            var parent = paragraph.ParentElement;
            if (parent == null)
            {
                continue;
            }

            var length = paragraph.TextContent.Trim().Length;
            scores[parent] = scores.GetValueOrDefault(parent) + length;
            if (scores[parent] > bestScore)
            {
                bestScore = scores[parent];
                best = parent;
            }
        }

        return best;
    }
}
