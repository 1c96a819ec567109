namespace Dalrotix.HtmlParser.Abstractions;

/// <summary>
/// Marks a page analyser that works on parsed documents (IQueryableHtmlDocument). Callers use the
/// analyser's own class, so the marker holds no members.
/// </summary>
public interface IHtmlDocumentAnalyser
{
}
