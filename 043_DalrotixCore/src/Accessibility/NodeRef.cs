namespace Dalrotix.Core.Accessibility;

/// <summary>
/// A reference to one node: its document, and its index within that document's node arrays.
/// </summary>
internal readonly record struct NodeRef(int Document, int Index);
