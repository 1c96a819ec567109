/*
 * Puts the project's DOM interfaces over a document parsed by AngleSharp. ParsedHtmlDocument keeps
 * a map from each AngleSharp node to its wrapper, and every navigation property goes back through
 * Owner.Wrap. Wrap makes a wrapper the first time it sees a node and returns that same wrapper
 * afterwards, so checks such as ReferenceEquals between wrappers hold. Selector queries go through
 * Selectors.Run, which turns AngleSharp's selector errors into the project's DomException. Dispose
 * empties the map and then disposes the AngleSharp document.
 */
using Dalrotix.Common.Hashing;
using Dalrotix.HtmlParser.Abstractions.Common;
using Dalrotix.HtmlParser.Abstractions.Dom;
using AngleDom = AngleSharp.Dom;

namespace Dalrotix.HtmlParser.Dom;

/// <summary>
/// A node of a document parsed by AngleSharp. Each AngleSharp node gets one wrapper per document,
/// so two lookups of the same element give the same object.
/// </summary>
internal class ParsedNode : INode
{
    internal readonly AngleDom.INode Inner;
    internal readonly ParsedHtmlDocument Owner;

    internal ParsedNode(AngleDom.INode inner, ParsedHtmlDocument owner)
    {
        Inner = inner;
        // The document passes null because it cannot pass itself to its own base constructor, so
        // the cast makes it its own owner. Any other caller passing null gets an
        // InvalidCastException.
        Owner = owner ?? (ParsedHtmlDocument)this;
    }

    /// <summary>
    /// The cast keeps the number, so it relies on AngleSharp numbering node types as NodeType does.
    /// </summary>
    public NodeType NodeType => (NodeType)Inner.NodeType;
    public string NodeName => Inner.NodeName;
    public string NodeValue => Inner.NodeValue;
    public string TextContent => Inner.TextContent;
    public INode Parent => Owner.Wrap(Inner.Parent);
    public IElement ParentElement => Owner.WrapElement(Inner.ParentElement);
    /// <summary>
    /// A new NodeList is built on each read. It reads AngleSharp's list at access time and wraps
    /// each item, so the items are the shared wrappers.
    /// </summary>
    public INodeList ChildNodes => new NodeList(Inner.ChildNodes, Owner);
    public INode FirstChild => Owner.Wrap(Inner.FirstChild);
    public INode LastChild => Owner.Wrap(Inner.LastChild);
    public INode NextSibling => Owner.Wrap(Inner.NextSibling);
    public INode PreviousSibling => Owner.Wrap(Inner.PreviousSibling);
    public bool HasChildNodes => Inner.HasChildNodes;

    public override string ToString() => Inner.ToString();
}

internal sealed class ParsedElement : ParsedNode, IElement
{
    private readonly AngleDom.IElement _element;

    internal ParsedElement(AngleDom.IElement inner, ParsedHtmlDocument owner) : base(inner, owner)
    {
        _element = inner;
    }

    internal AngleDom.IElement AngleElement => _element;
    public string LocalName => _element.LocalName;
    public string TagName => _element.TagName;
    public string Id => _element.Id;
    public string ClassName => _element.ClassName;
    public string InnerHtml => _element.InnerHtml;
    public string OuterHtml => _element.OuterHtml;
    /// <summary>
    /// Builds a fresh collection from AngleSharp's children on each read. An element without
    /// children gets the shared empty collection.
    /// </summary>
    public IHtmlCollection<IElement> Children => Owner.WrapAll(_element.Children);
    public IElement NextElementSibling => Owner.WrapElement(_element.NextElementSibling);
    public IElement PreviousElementSibling => Owner.WrapElement(_element.PreviousElementSibling);
    public IElement FirstElementChild => Owner.WrapElement(_element.FirstElementChild);
    public IElement LastElementChild => Owner.WrapElement(_element.LastElementChild);

    /// <summary>
    /// Builds a new list on each read, in AngleSharp's attribute order. The strings become
    /// StringOrMemory through its implicit conversion.
    /// </summary>
    public IReadOnlyList<(StringOrMemory Name, StringOrMemory Value)> Attributes
    {
        get
        {
            var attributes = new List<(StringOrMemory, StringOrMemory)>(_element.Attributes.Length);
            foreach (var attribute in _element.Attributes)
            {
                attributes.Add((attribute.Name, attribute.Value));
            }

            return attributes;
        }
    }
    public string GetAttribute(string name) => _element.GetAttribute(name);
    public bool HasAttribute(string name) => _element.HasAttribute(name);
    public void SetAttribute(string name, string value) => _element.SetAttribute(name, value);
    public bool RemoveAttribute(string name) => _element.RemoveAttribute(name);
    /// <summary>
    /// Returns null when nothing matches, because Wrap maps null to null.
    /// </summary>
    public IElement QuerySelector(string selectors) => Owner.WrapElement(Selectors.Run(() => _element.QuerySelector(selectors), selectors));
    public IHtmlCollection<IElement> QuerySelectorAll(string selectors) => Owner.WrapAll(Selectors.Run(() => _element.QuerySelectorAll(selectors), selectors));
    public bool Matches(string selectors) => Selectors.Run(() => _element.Matches(selectors), selectors);
    public IElement Closest(string selectors) => Owner.WrapElement(Selectors.Run(() => _element.Closest(selectors), selectors));
    /// <summary>
    /// Detaches the AngleSharp element. Its wrapper stays in the document's map.
    /// </summary>
    public void Remove() => _element.Remove();
}

internal sealed class ParsedDocumentType(AngleDom.IDocumentType doctype, ParsedHtmlDocument owner) : ParsedNode(doctype, owner), IDocumentType
{
    public string Name => doctype.Name;
}

/// <summary>
/// Length and Count give the same value, and each index or enumeration step wraps through the
/// owner.
/// </summary>
internal sealed class NodeList(AngleDom.INodeList inner, ParsedHtmlDocument owner) : INodeList
{
    public int Length => inner.Length;
    public int Count => inner.Length;
    public INode this[int index] => owner.Wrap(inner[index]);
    public IEnumerator<INode> GetEnumerator()
    {
        for (var i = 0; i < inner.Length; i++)
        {
            yield return owner.Wrap(inner[i]);
        }
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

internal sealed class HtmlCollection<T>(List<T> items) : IHtmlCollection<T> where T : INode
{
    /// <summary>
    /// Shared by every empty result. The type has no members that add items.
    /// </summary>
    internal static readonly HtmlCollection<T> Empty = new([]);
    public int Length => items.Count;
    public int Count => items.Count;
    public T this[int index] => items[index];
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

internal sealed class SourceText(ReadOnlyMemory<char> memory) : ISourceText
{
    private string _text;
    public ReadOnlyMemory<char> Memory => memory;
    /// <summary>
    /// Built once on first read and cached, while Memory gives the text without building a string.
    /// </summary>
    public string Text => _text ??= memory.ToString();

    /// <summary>
    /// Hash of the whole source (StringHasher), so any change to the markup changes it.
    /// </summary>
    public long Hash => StringHasher.Hash(memory.Span);
}

/// <summary>
/// Runs AngleSharp's selector engine and turns a selector it cannot parse into a DomException.
/// </summary>
internal static class Selectors
{
    /// <summary>
    /// Only AngleSharp's DomException is converted, keeping it as the inner exception; any other
    /// exception passes through unchanged.
    /// </summary>
    internal static T Run<T>(Func<T> query, string selectors)
    {
        try
        {
            return query();
        }
        catch (AngleDom.DomException ex)
        {
            throw new Abstractions.Dom.DomException($"Invalid selector '{selectors}'", ex);
        }
    }
}

/// <summary>
/// A document parsed by AngleSharp, with the source text kept beside it.
/// </summary>
internal sealed class ParsedHtmlDocument : ParsedNode, IHtmlDocument
{
    private readonly AngleSharp.Html.Dom.IHtmlDocument _document;
    /// <summary>
    /// Keyed by reference, so distinct AngleSharp nodes always get distinct wrappers. Each access
    /// takes a lock on it.
    /// </summary>
    private readonly Dictionary<AngleDom.INode, ParsedNode> _nodes = new(ReferenceEqualityComparer.Instance);

    internal ParsedHtmlDocument(AngleSharp.Html.Dom.IHtmlDocument document, ReadOnlyMemory<char> source) : base(document, null)
    {
        _document = document;
        Source = new SourceText(source);
        // Registers the document under its own node, so Parent of the html element returns this
        // object instead of a new ParsedNode.
        _nodes[document] = this;
    }

    public ISourceText Source { get; }
    public IElement DocumentElement => WrapElement(_document.DocumentElement);
    /// <summary>
    /// Wrap gives a ParsedDocumentType for a doctype node, so the cast holds, and a missing doctype
    /// stays null.
    /// </summary>
    public IDocumentType Doctype => (IDocumentType)Wrap(_document.Doctype);
    public IHtmlCollection<IElement> Children => WrapAll(_document.Children);
    public IElement Head => WrapElement(_document.Head);
    public IElement Body => WrapElement(_document.Body);
    public string Title => _document.Title;
    public IElement QuerySelector(string selectors) => WrapElement(Selectors.Run(() => _document.QuerySelector(selectors), selectors));
    public IHtmlCollection<IElement> QuerySelectorAll(string selectors) => WrapAll(Selectors.Run(() => _document.QuerySelectorAll(selectors), selectors));

    internal INode Wrap(AngleDom.INode node)
    {
        if (node == null)
        {
            return null;
        }

        lock (_nodes)
        {
            if (!_nodes.TryGetValue(node, out var wrapper))
            {
                // Elements get a ParsedElement, which keeps the IElement cast in WrapElement
                // valid. Doctypes get a ParsedDocumentType, and text, comments and every other
                // node get a plain ParsedNode.
                wrapper = node switch
                {
                    AngleDom.IElement element => new ParsedElement(element, this),
                    AngleDom.IDocumentType doctype => new ParsedDocumentType(doctype, this),
                    _ => new ParsedNode(node, this)
                };
                _nodes[node] = wrapper;
            }

            return wrapper;
        }
    }

    internal IElement WrapElement(AngleDom.IElement element) => (IElement)Wrap(element);

    internal IHtmlCollection<IElement> WrapAll(IEnumerable<AngleDom.IElement> elements)
    {
        var list = new List<IElement>();
        foreach (var element in elements)
        {
            list.Add(WrapElement(element));
        }

        // The input is enumerated in full here, so the result is a snapshot, unlike the NodeList
        // from ChildNodes.
        return list.Count == 0 ? HtmlCollection<IElement>.Empty : new HtmlCollection<IElement>(list);
    }

    /// <summary>
    /// After the map is cleared, a later Wrap call builds new wrappers rather than returning the
    /// earlier ones.
    /// </summary>
    public void Dispose()
    {
        lock (_nodes)
        {
            _nodes.Clear();
        }

        _document.Dispose();
    }
}
