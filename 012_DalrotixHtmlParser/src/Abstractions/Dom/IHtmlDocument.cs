namespace Dalrotix.HtmlParser.Abstractions.Dom;

/// <summary>
/// A parsed HTML document together with the source text it was parsed from.
/// </summary>
public interface IHtmlDocument : INode, IDisposable
{
    ISourceText Source { get; }
    IElement DocumentElement { get; }
    IDocumentType Doctype { get; }
    IHtmlCollection<IElement> Children { get; }
    IElement Head { get; }
    IElement Body { get; }
    string Title { get; }
    IElement QuerySelector(string selectors);
    IHtmlCollection<IElement> QuerySelectorAll(string selectors);
}

/// <summary>
/// The doctype node of a document.
/// </summary>
public interface IDocumentType : INode
{
    string Name { get; }
}

/// <summary>
/// The text a document was parsed from.
/// </summary>
public interface ISourceText
{
    ReadOnlyMemory<char> Memory { get; }
    string Text { get; }
    long Hash { get; }
}

/// <summary>
/// Thrown when a DOM operation gets an argument it cannot use, such as an invalid selector.
/// </summary>
public sealed class DomException : Exception
{
    public DomException(string message, Exception innerException = null) : base(message, innerException)
    {
    }
}
