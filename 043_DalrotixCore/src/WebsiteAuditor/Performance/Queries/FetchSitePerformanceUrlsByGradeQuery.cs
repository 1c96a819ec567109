/*
 * Returns one page of successfully crawled URL resources with UrlType 0 and ContentType 1,
 * restricted to the PerformanceScore band of a letter grade A to F and sorted from the lowest
 * score up. The constructor stores the grade, and page number and size (defaulting to 1 and 100)
 * go to the paging base. Execute joins the base SELECT, the grade condition after the closing AND,
 * and the ORDER BY, then runs the result through ExecuteAndAppendPaging.
 */
using System.Collections.Generic;
using System.Data;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries;

public class FetchSitePerformanceUrlsByGradeQuery : BasePagingQuery<UrlResource>
{
    private readonly string _grade;

    public FetchSitePerformanceUrlsByGradeQuery(string grade, int pageNumber = 1, int pageSize = 100) :
        base(pageNumber, pageSize)
    {
        _grade = grade;
    }

    public override List<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The column list matches the mobile grade query's, except that MobileScore is left out.
        var sql =
            @"SELECT Url, Depth, PerformanceScore, MinifyCssScore, MinifyJavascriptScore, AvoidACharacterSetInTheMetaTagScore, DontScaleImagesInTheBrowserScore, DoNotLoadSpecificPrintStylesheetsScore, AvoidSlowingDownTheCriticalRenderingPathScore, InlineCssForFasterFirstRenderScore, AvoidFrontendSinglePointOfFailuresScore, AvoidDoingRedirectsScore, AvoidExtraRequestsBySettingCacheHeadersScore, LongCacheHeadersIsGoodScore, AlwaysCompressTextContentScore, DontCloseAConnectionThatIsUsedMultipleTimesScore, TotalCssSizeShouldntBeTooBigScore, AvoidRedirectingTheMainDocumentScore, TheFaviconShouldBeSmallAndCacheableScore, AvoidTooManyFontsScore, AvoidTooManyRequestsPerDomainScore, ResponseHeadersShouldntBeTooBigScore, TotalImageSizeShouldntBeTooBigScore, TotalJavascriptSizeShouldntBeTooBigScore, MakeEachCssResponseSmallScore, TotalPageSizeShouldntBeTooBigDesktopScore, DontUsePrivateHeadersOnStaticContentScore, AvoidMissingAndErrorRequestsScore, SpecifyACharacterSetEarlyScore, AvoidTooManyCssHttpRequestsScore, AvoidTooManySynchronousJavascriptHttpRequestsScore, AvoidEmptySrcOrHrefScore, DoNotUsePluginsScore, DoNotUseFramesScore, SetMobileViewportScore, UseLegibleFontSizesScore, DoNotUseImageMapsScore, MakeSurePageFitsDevice, DoNotUseInlineStyleElementsScore, TotalPageSizeShouldntBeTooBigMobileScore
                        FROM UrlResource 
                        WHERE UrlType = 0 AND CrawlStatus = @CrawlStatus AND ContentType = 1 AND ";

        // Matching ignores case, and a null grade throws at ToUpper. BETWEEN includes both ends,
        // so 60 and 79 both give C, 20 gives E and 19 gives F.
        switch (_grade.ToUpper())
        {
            case "A":
                sql += " PerformanceScore = 100 ";
                break;
            case "B":
                sql += " PerformanceScore BETWEEN 80 AND 99 ";
                break;
            case "C":
                sql += " PerformanceScore BETWEEN 60 AND 79 ";
                break;
            case "D":
                sql += " PerformanceScore BETWEEN 40 AND 59 ";
                break;
            case "E":
                sql += " PerformanceScore BETWEEN 20 AND 39 ";
                break;
            case "F":
                sql += " PerformanceScore < 20 ";
                break;
        }

        // Sorting by PerformanceScore ascending lists the slowest-scoring pages of the band first.
        sql += " ORDER BY PerformanceScore";

        // The success status is passed as the @CrawlStatus parameter.
        return ExecuteAndAppendPaging(connection, transaction, sql, new { CrawlStatus = CrawlStatus.Success });
    }
}
