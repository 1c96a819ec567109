/*
 * Contract holding a page's raw response HTML and its rendered HTML. Each is available as text and
 * as a queryable parsed document, with Add methods to supply either one or both from a string or a
 * char memory block. It is IDisposable, so holders dispose it when they are done with it.
 */
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.Html
{
    public interface IPageHtmlDocuments : IDisposable
    {
        bool HasResponseHtml { get; }
        bool HasRenderedHtml { get; }
        ReadOnlyMemory<char> ResponseHtml { get; }
        ReadOnlyMemory<char> RenderedHtml { get; }
        ReadOnlyMemory<char> Html { get; }
        IQueryableHtmlDocument ResponseDocument { get; }
        IQueryableHtmlDocument RenderedDocument { get; }
        IQueryableHtmlDocument HtmlDocument { get; }
        void AddRenderedHtml(string source);
        void AddRenderedHtml(ReadOnlyMemory<char> source);
        void AddResponseHtml(string source);
        void AddResponseHtml(ReadOnlyMemory<char> source);
        void AddResponseAndRenderedHtml(string source);
        void AddResponseAndRenderedHtml(ReadOnlyMemory<char> source);
    }
}
