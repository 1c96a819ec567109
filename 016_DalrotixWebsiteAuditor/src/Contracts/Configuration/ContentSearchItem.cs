/*
 * Defines one text search, either through a single Term or through Terms and NegativeTerms. Its
 * key is built from the punctuation-stripped name, the mode flags, the selector and the URL
 * pattern length. KeyHash is set from outside rather than computed here. JoinAlias turns that hash
 * into a string with no minus sign, and DisplayName gives the HTML-encoded name. The class is
 * partial so the GeneratedRegex source generator can supply RemoveSpecialRegex.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Web;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration;

public sealed partial class ContentSearchItem
{
    [JsonConverter(typeof(BooleanConverter))]
    public bool Advanced { get; set; } = true;

    /// <summary>
    /// Search name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Basic mode : single search term
    /// </summary>
    public string Term { get; set; } = string.Empty;

    /// <summary>
    /// Advanced mode : positive search terms
    /// </summary>
    public string Terms { get; set; } = string.Empty;

    /// <summary>
    /// Advanced mode : negative search terms
    /// </summary>
    public string NegativeTerms { get; set; } = string.Empty;

    [JsonConverter(typeof(BooleanConverter))] 
    public bool Bulk { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IgnoreCase { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool TermsIgnoreCase { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool NegativeTermsIgnoreCase { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool TextOnly { get; set; } = true;

    public string CssSelector { get; set; } = string.Empty;

    public string UrlPatterns { get; set; } = string.Empty;

    /// <summary>
    /// The search terms and the URL pattern text are not part of the key; only UrlPatterns.Length
    /// is.
    /// </summary>
    public string Key => $"{RemoveSpecialCharactersFromUnicodeText(Name)}|{Advanced}|{TextOnly}|{CssSelector}|{UrlPatterns.Length}";

    [JsonConverter(typeof(IntConverter))]
    public int KeyHash { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int UrlPatternCount { get; set; }

    public string JoinAlias()
    {
        // A negative hash such as -123 becomes "0123", while 123 stays "123".
        return KeyHash.ToString().Replace("-", "0");
    }

    public string DisplayName()
    {
        return HttpUtility.HtmlEncode(Name);
    }

    /// <summary>
    /// Matches runs of ASCII punctuation. Letters, digits, spaces and non-ASCII characters survive,
    /// so "Price (USD)!" becomes "Price USD".
    /// </summary>
    [GeneratedRegex("[!\"#$%&'()*+,./:;<=>?@[\\\\\\]^_`{|}~-]+")]
    private static partial Regex RemoveSpecialRegex();

    public static string RemoveSpecialCharactersFromUnicodeText(string text)
    {
        return RemoveSpecialRegex().Replace(text, string.Empty);
    }
}
