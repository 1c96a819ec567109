namespace Dalrotix.HtmlParser
{
    /// <summary>
    /// Names the HTML parser's assembly, e.g. to report its version.
    /// </summary>
    public interface IAssemblyMarker
    {
    }
}

// Namespaces the callers import that hold nothing they use: declared so the usings bind.
namespace Dalrotix.HtmlParser.QueryExtensions.Amp { }
namespace Dalrotix.HtmlParser.Resources { }
namespace Dalrotix.HtmlParser.Abstractions.Html.Dom { }
namespace Dalrotix.HtmlParser.Parser { }
namespace Dalrotix.HtmlParser.Util.Constants { }
namespace Dalrotix.HtmlParser.Abstractions.Dom.Attributes { }
namespace Dalrotix.HtmlParser.CssSelectors { }
namespace Dalrotix.HtmlParser.Parsers { }
namespace Dalrotix.HtmlParser.Language { }
namespace Dalrotix.HtmlParser.Uris.Cache { }
