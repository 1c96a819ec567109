/*
 * Tables a report can join, numbered from 0, so ResourceByParent is the zero default. None is set
 * to 999, the same number the DefaultEnumValue attribute names.
 */
namespace Dalrotix.WebsiteAuditor.Reporting
{
    using Dalrotix.Json;
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<TableJoin>))]
    [DefaultEnumValue(999)]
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
        WappalyzerApplication,
        XmlSitemap,
        BackLink,
        None = 999,
    }
}
