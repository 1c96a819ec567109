namespace Dalrotix.HtmlParser.Abstractions.Dom;

/// <summary>
/// The kind of a DOM node, with the numbers the DOM standard gives them.
/// </summary>
public enum NodeType : byte
{
    Element = 1,
    Attribute = 2,
    Text = 3,
    CdataSection = 4,
    EntityReference = 5,
    Entity = 6,
    ProcessingInstruction = 7,
    Comment = 8,
    Document = 9,
    DocumentType = 10,
    DocumentFragment = 11,
    Notation = 12
}

/// <summary>
/// A node of a parsed HTML document.
/// </summary>
public interface INode
{
    NodeType NodeType { get; }
    string NodeName { get; }
    string NodeValue { get; }
    string TextContent { get; }
    INode Parent { get; }
    IElement ParentElement { get; }
    INodeList ChildNodes { get; }
    INode FirstChild { get; }
    INode LastChild { get; }
    INode NextSibling { get; }
    INode PreviousSibling { get; }
    bool HasChildNodes { get; }
}

/// <summary>
/// The live child list of a node.
/// </summary>
public interface INodeList : IReadOnlyList<INode>
{
    int Length { get; }
}

/// <summary>
/// An ordered list of elements (or other nodes) found by a query.
/// </summary>
public interface IHtmlCollection<T> : IReadOnlyList<T> where T : INode
{
    int Length { get; }
}
