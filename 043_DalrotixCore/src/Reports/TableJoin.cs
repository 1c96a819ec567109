/*
 * Lists the named joins a report can use, covering resources, links, annotations, cookies and
 * applications.
 */
namespace Dalrotix.Core.Reports
{
    public enum TableJoin
    {
        ResourceByParent,
        ResourceByUrl,
        ResourceByUrlWithParent,
        Link,
        CanonicalUrl,
        AlternativeAnnotation,
        HreflangAnnotation,
        UrlCookieInfo,
        GoogleSearchConsole,
        WappalyzerApplication
    }
}
