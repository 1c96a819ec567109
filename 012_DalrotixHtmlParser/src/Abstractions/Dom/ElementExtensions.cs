using System.Text;

namespace Dalrotix.HtmlParser.Abstractions.Dom;

/// <summary>
/// Tree walks and bulk operations on elements and element lists.
/// </summary>
public static class ElementExtensions
{
    /// <summary>
    /// The ancestor elements, nearest (the parent) first, up to the html element.
    /// </summary>
    public static IEnumerable<IElement> GetAncestors(this IElement element)
    {
        for (var parent = element?.ParentElement; parent != null; parent = parent.ParentElement)
        {
            yield return parent;
        }
    }

    /// <summary>
    /// Every element below this one, in document order.
    /// </summary>
    public static IEnumerable<IElement> GetDescendantElements(this IElement element)
    {
        if (element == null)
        {
            yield break;
        }

        var stack = new Stack<IElement>();
        for (var i = element.Children.Length - 1; i >= 0; i--)
        {
            stack.Push(element.Children[i]);
        }

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            yield return current;
            var children = current.Children;
            for (var i = children.Length - 1; i >= 0; i--)
            {
                stack.Push(children[i]);
            }
        }
    }

    /// <summary>
    /// Descendant elements with the given tag name (any letter case), in document order.
    /// </summary>
    public static IEnumerable<IElement> GetElementsByTagName(this IElement element, string tagName)
        => element.GetDescendantElements().Where(e => string.Equals(e.LocalName, tagName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The element's place in the document as "html/body/div[2]/p": each step is the local name,
    /// with the 1-based position among same-named siblings where there is more than one.
    /// </summary>
    public static string GetElementPath(this IElement element)
    {
        if (element == null)
        {
            return string.Empty;
        }

        var steps = new List<string>();
        for (var current = element; current != null; current = current.ParentElement)
        {
            var name = current.LocalName;
            var parent = current.ParentElement;
            if (parent == null)
            {
                steps.Add(name);
                continue;
            }

            int position = 0, count = 0;
            foreach (var sibling in parent.Children)
            {
                if (sibling.LocalName == name)
                {
                    count++;
                    if (ReferenceEquals(sibling, current))
                    {
                        position = count;
                    }
                }
            }

            steps.Add(count > 1 ? $"{name}[{position}]" : name);
        }

        steps.Reverse();
        return string.Join('/', steps);
    }

    /// <summary>
    /// The attribute's value with surrounding white space removed; null when the attribute is absent.
    /// </summary>
    public static string GetAttributeValue(this IElement element, string name) => element?.GetAttribute(name)?.Trim();

    /// <summary>
    /// The elements that do not match the selector.
    /// </summary>
    public static IEnumerable<IElement> Not(this IEnumerable<IElement> elements, string selectors)
        => elements.Where(e => !e.Matches(selectors));

    /// <summary>
    /// Detaches the element from the document.
    /// </summary>
    public static void RemoveFromParent(this IElement element) => element?.Remove();

    /// <summary>
    /// Detaches every element of the list from the document.
    /// </summary>
    public static void RemoveAllFromParents(this IEnumerable<IElement> elements)
    {
        foreach (var element in elements.ToList())
        {
            element.Remove();
        }
    }
}
