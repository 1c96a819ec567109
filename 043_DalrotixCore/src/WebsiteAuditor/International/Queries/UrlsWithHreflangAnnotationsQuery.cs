/*
 * Returns one page of UrlType 0 or 1 resources with CrawlStatus 1, ContentType 1 and
 * HasIncomingOrOutgoingHreflang set to 1, ordered by Url. Each row becomes a HreflangUrl item
 * carrying the hreflang, language and region fields stored on it. The page is chosen by appending
 * LIMIT to the SQL text, plus OFFSET after the first page.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.International.Models;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

// ReSharper disable once CheckNamespace
namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class UrlsWithHreflangAnnotationsQuery : IDatabaseQuery<List<HreflangUrl>>
{
    private readonly long _websiteAuditCrawlId;
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public UrlsWithHreflangAnnotationsQuery(long websiteAuditCrawlId, int pageNumber = 0, int pageSize = 50)
    {
        this._websiteAuditCrawlId = websiteAuditCrawlId;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<HreflangUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Dapper maps columns to HreflangUrl properties by name, so renaming a column here or a
        // property there leaves that value at its default without any error.
        var sql = $@"SELECT Url, UrlHash, Host, CrawlStatus, HreflangAndHtmlLanguageMismatch, ContainsUnsupportedHreflangTags,
                        ContainsRelativeHreflangUrls, ContainsDuplicateOutgoingHreflangAnnotations, IsDefaultHreflang, HreflangFoundInPage,
                        HreflangFoundInHttpHeader, HreflangFoundInSitemap, MultipleIncomingHreflangAnnotationTypes, SelfReferenceHreflangIncluded,
                        Hreflang, ValidHreflang, HreflangLanguage, HreflangLanguageCode, HreflangRegion, HreflangCountryCode,
                        IsLanguageMissing, HtmlLanguage, Language, LanguageCode, Region, RegionCode, InvalidLanguage
                        FROM UrlResource
                        WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND HasIncomingOrOutgoingHreflang = 1
                        ORDER BY Url
                        LIMIT {this._pageSize}";

        // Above page 1 the offset is (pageNumber - 1) * pageSize, so page 2 with size 50 gives
        // OFFSET 50. Pages 0 and 1 both start at the first row.
        var pageOffSet = 0;
        if (this._pageNumber > 0)
            pageOffSet = (this._pageNumber - 1) * this._pageSize;

        if (pageOffSet > 0)
            sql += $" OFFSET {pageOffSet}";


        return connection.Query<HreflangUrl>(sql, transaction: transaction).AsList();
    }
}
