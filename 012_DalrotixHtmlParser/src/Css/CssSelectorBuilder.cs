using System.Text;
using Dalrotix.HtmlParser.Abstractions.Dom;

namespace Dalrotix.HtmlParser.Css;

/// <summary>
/// Builds the CSS selector path from the html element down to one element, e.g.
/// "html > body > div#main.content > p:nth-child(2) > a". The path (or its hash) identifies where
/// an element sits in a page's layout, so pages built from the same template give the same path.
/// </summary>
public sealed class CssSelectorBuilder
{
    private readonly IElement _element;
    private readonly bool _includeInlineStyle;
    private readonly bool _includeAttributes;
    private readonly bool _includeNthChild;
    private string _selector;

    /// <param name="element">The element the path leads to.</param>
    /// <param name="includeInlineStyle">Adds each step's style attribute as [style='...'].</param>
    /// <param name="includeAttributes">Adds the names of each step's other attributes, e.g. [role].</param>
    /// <param name="includeNthChild">Adds :nth-child(n) to each step, so the path names one element.</param>
    public CssSelectorBuilder(IElement element, bool includeInlineStyle = false, bool includeAttributes = false, bool includeNthChild = false)
    {
        ArgumentNullException.ThrowIfNull(element);
        _element = element;
        _includeInlineStyle = includeInlineStyle;
        _includeAttributes = includeAttributes;
        _includeNthChild = includeNthChild;
    }

    public override string ToString() => _selector ??= Build();

    /// <summary>
    /// A 32-bit FNV-1a hash of the path: the same in every process, so it can be stored.
    /// </summary>
    public int BuildHash()
    {
        unchecked
        {
            var hash = 2166136261u;
            foreach (var c in ToString())
            {
                hash = (hash ^ c) * 16777619u;
            }

            return (int)hash;
        }
    }

    private string Build()
    {
        var steps = new List<string>();
        for (var current = _element; current != null; current = current.ParentElement)
        {
            steps.Add(BuildStep(current));
        }

        steps.Reverse();
        return string.Join(" > ", steps);
    }

    private string BuildStep(IElement element)
    {
        var sb = new StringBuilder(element.LocalName);
        if (!string.IsNullOrWhiteSpace(element.Id))
        {
            sb.Append('#').Append(Escape(element.Id.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(element.ClassName))
        {
            foreach (var className in element.ClassName.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                sb.Append('.').Append(Escape(className));
            }
        }

        foreach (var (name, value) in element.Attributes)
        {
            var attributeName = name.ToString();
            if (attributeName is "id" or "class")
            {
                continue;
            }

            if (attributeName == "style")
            {
                if (_includeInlineStyle)
                {
                    sb.Append("[style='").Append(value.ToString().Replace("'", "\\'")).Append("']");
                }
            }
            else if (_includeAttributes)
            {
                sb.Append('[').Append(attributeName).Append(']');
            }
        }

        if (_includeNthChild && element.ParentElement != null)
        {
            var position = 1;
            for (var sibling = element.PreviousElementSibling; sibling != null; sibling = sibling.PreviousElementSibling)
            {
                position++;
            }

            sb.Append(":nth-child(").Append(position).Append(')');
        }

        return sb.ToString();
    }

    private static string Escape(string identifier)
    {
        var sb = new StringBuilder(identifier.Length);
        for (var i = 0; i < identifier.Length; i++)
        {
            var c = identifier[i];
            if (char.IsDigit(c) && i == 0)
            {
                // A leading digit is written as a hex escape: "1col" -> "\31 col".
                sb.Append("\\3").Append(c).Append(' ');
                continue;
            }

            var plain = char.IsLetterOrDigit(c) || c == '-' || c == '_' || c > 0x7f;
            if (!plain)
            {
                sb.Append('\\');
            }

            sb.Append(c);
        }

        return sb.ToString();
    }
}
