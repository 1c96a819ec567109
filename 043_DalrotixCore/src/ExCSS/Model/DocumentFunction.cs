/*
 * Lists four document match kinds: URL, URL prefix, domain and regular expression.
 */
namespace Dalrotix.Core.ExCSS.Model
{
    public enum DocumentFunction
    {
        Url,
        UrlPrefix,
        Domain,
        RegExp
    }
}
