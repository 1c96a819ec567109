using Dalrotix.Json.Convertors;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Indexability;

/// <summary>
/// Display text comes from the descriptions, which differ from member names.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<CanonicalStatus>))]
public enum CanonicalStatus
{
    /// <summary>
    /// A missing canonical
    /// </summary>
    [Description("Missing")]
    Missing,

    /// <summary>
    /// Canonical points to itself
    /// </summary>
    [Description("Self")]
    ToSelf,

    /// <summary>
    /// Canonical points to another URL on the
    /// same host as this URL.
    /// </summary>
    [Description("Internal")]
    ToInternalURL,

    /// <summary>
    /// Canonical points to a URL that is
    /// on a different host
    /// </summary>
    [Description("External")]
    ToExternalURL,

    /// <summary>
    /// Canonical points to a URL that won't parse when used
    /// as parameter for Uri.TryCreate().
    /// 
    /// <para>
    /// NOTE: Not all of these cases will register as a valid parsed URL 
    /// in the system & this just describes the validity of the canonical
    /// href attribute, not whether the parsed URL can be issued as a request.
    /// </para>
    /// <para>
    /// A valid canonical is resolved as follows:</para>
    /// <para>http://www.bbc.co.uk/news/uk/../ => 400 bad request</para>
    /// <para>http://www.bbc.co.uk%/news/uk/ => 400 bad request</para>  
    /// <para>http://www.bbc.co.uk/news/uk[ => http://www.bbc.co.uk/news/uk%5B </para>
    /// <para>http://www.bbc.co.uk/news/uk] => http://www.bbc.co.uk/news/uk%5D </para>
    /// <para>http://www.bbc.co.uk<img src=foo onerror=alert(1)></img> => http://www.bbc.co.uk/%3Cimg%20src=foo%20onerror=alert(1)%3E</para>
    /// <para>
    /// Note that when using Uri.TryCreate, all spec chars are escaped 
    /// (<, (, \n, {) so when they are fetched as a request they will get
    /// requested as http://www.example.com/%3Cscript%3Ealert('XSS')%3C/script%3E etc
    /// </para>
    /// <para>
    /// This is valid in default options on IIS7.5 and Apache 2.2
    /// </para>
    /// </summary>
    [Description("Invalid")]
    MalformedURL,

    /// <summary>
    /// Canonical points to a URL that uses http
    /// On a site where pages on this protocol are 
    /// not allowed to be indexed.
    /// </summary>
    [Description("HTTP")]
    ToHTTP,

    /// <summary>
    /// Canonical points to a URL that uses https
    /// On a site where pages on this protocol are 
    /// not allowed to be indexed.
    /// </summary>
    [Description("HTTPS")]
    ToHTTPS,

    /// <summary>
    /// Only used for
    /// http://www.w3.org/TR/2011/WD-html5-author-20110809/the-link-element.html#rel-canonical
    /// </summary>
    [Description("HTML invalid")]
    InvalidAttributes,
}
