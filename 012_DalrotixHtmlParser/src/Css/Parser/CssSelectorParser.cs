using Dalrotix.HtmlParser.Abstractions.Css.Dom;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Dom;

namespace Dalrotix.HtmlParser.Css.Parser;

/// <summary>
/// Parses CSS selectors with AngleSharp's selector grammar (the one browsers follow).
/// </summary>
public sealed class CssSelectorParser
{
    private readonly AngleSharp.Css.Parser.CssSelectorParser _parser = new();

    /// <summary>
    /// The parsed selector, or null when the text is not a valid selector.
    /// </summary>
    public ISelector ParseSelector(string selectorText)
    {
        var selector = _parser.ParseSelector(selectorText);
        return selector == null ? null : new Selector(selector);
    }

    private sealed class Selector(AngleSharp.Css.Dom.ISelector selector) : ISelector
    {
        public string Text => selector.Text;

        public bool Match(IElement element, IElement scope)
            => element is ParsedElement parsed && selector.Match(parsed.AngleElement, (scope as ParsedElement)?.AngleElement);
    }
}
