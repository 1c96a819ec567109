/*
 * Contract for a named classifier that labels a page from its URL and parsed DOM.
 */
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.HtmlTemplates.Classifiers
{
    public interface IClassifier
    {
        string Name { get; }
        string Classify(Uri uri, IQueryableHtmlDocument dom);
    }
}
