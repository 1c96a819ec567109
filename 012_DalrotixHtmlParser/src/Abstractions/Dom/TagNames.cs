/*
 * The analysers compare these names against element local names or put them in selectors. They are
 * in lower case, so an ordinal, case-sensitive comparison matches only lower-case local names,
 * while GetElementsByTagName ignores case.
 */
namespace Dalrotix.HtmlParser.Abstractions.Dom;

/// <summary>
/// Lower-case local names of the HTML elements the analysers look for.
/// </summary>
public static class TagNames
{
    public const string Html = "html";
    public const string Head = "head";
    public const string Body = "body";
    public const string Title = "title";
    public const string Meta = "meta";
    public const string Link = "link";
    public const string Base = "base";
    public const string Script = "script";
    public const string NoScript = "noscript";
    public const string Style = "style";
    public const string Template = "template";
    public const string A = "a";
    public const string Img = "img";
    public const string Picture = "picture";
    public const string Source = "source";
    public const string Iframe = "iframe";
}
