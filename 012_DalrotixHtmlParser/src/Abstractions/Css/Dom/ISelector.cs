using Dalrotix.HtmlParser.Abstractions.Dom;

namespace Dalrotix.HtmlParser.Abstractions.Css.Dom;

/// <summary>
/// A parsed CSS selector that can be tested against elements.
/// </summary>
public interface ISelector
{
    string Text { get; }

    /// <summary>
    /// True when the element matches; scope is the element :scope refers to, or null.
    /// </summary>
    bool Match(IElement element, IElement scope);
}
