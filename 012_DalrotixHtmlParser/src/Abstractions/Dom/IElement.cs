/*
 * Declares what the analysers can do with an element: read its names, id, classes and markup, walk
 * to related elements, read and change attributes, and query with CSS selectors. In the
 * AngleSharp-backed implementation, a selector that cannot be parsed raises DomException.
 */
using Dalrotix.HtmlParser.Abstractions.Common;

namespace Dalrotix.HtmlParser.Abstractions.Dom;

/// <summary>
/// An element of a parsed HTML document.
/// </summary>
public interface IElement : INode
{
    string LocalName { get; }
    string TagName { get; }
    string Id { get; }
    string ClassName { get; }
    string InnerHtml { get; }
    string OuterHtml { get; }
    /// <summary>
    /// Elements only; text and comment nodes are reached through ChildNodes.
    /// </summary>
    IHtmlCollection<IElement> Children { get; }
    IElement NextElementSibling { get; }
    IElement PreviousElementSibling { get; }
    IElement FirstElementChild { get; }
    IElement LastElementChild { get; }
    /// <summary>
    /// Name and value of each attribute, in source order.
    /// </summary>
    IReadOnlyList<(StringOrMemory Name, StringOrMemory Value)> Attributes { get; }
    string GetAttribute(string name);
    bool HasAttribute(string name);
    void SetAttribute(string name, string value);
    bool RemoveAttribute(string name);
    IElement QuerySelector(string selectors);
    IHtmlCollection<IElement> QuerySelectorAll(string selectors);
    bool Matches(string selectors);
    IElement Closest(string selectors);
    void Remove();
}

