using Dalrotix.HtmlParser.Abstractions.Dom;

namespace Dalrotix.HtmlParser.Abstractions;

/// <summary>
/// A parsed page the analysers query: the document, its head and body, its language and the URL it
/// came from.
/// </summary>
public interface IQueryableHtmlDocument : IDisposable
{
    IHtmlDocument Document { get; }
    /// <summary>
    /// Length of the source text; 0 for an empty document.
    /// </summary>
    int Length { get; }
    Uri Uri { get; set; }
    string Lang { get; }
    IElement Head { get; }
    IElement Body { get; }
    IElement QuerySelector(string selectors);
    IHtmlCollection<IElement> QuerySelectorAll(string selectors);
}
