/*
 * Extension methods that copy analyser output onto a UrlResource crawl record and derive
 * comparison fields from it. MapStructuredDataResults takes structured-data counts, breadcrumbs
 * and article dates. MapRenderedHtmlDocumentAnalyserResults fills the resource from the rendered
 * page: head tags, hashes, images, spelling, readability, headings, word counts and pagination.
 * MapResponseHtmlDocumentAnalyserResults then reads the raw response analysis and compares it with
 * the values the rendered mapping already wrote (Title, TitleCount, MetaDescription, Header1,
 * WordCount, TotalWordCount, HtmlTemplateWordCount). From that it sets each RenderedStatus and the
 * Js*WordChange percentages, so it only gives meaningful results after the rendered mapping has
 * run. The rendered mapping also overwrites PublishedDateTime and ModifiedDateTime, so running it
 * after the structured-data mapping replaces any article dates.
 */
using System;
using System.Globalization;
using System.Linq;
using Dalrotix.Analysers.Html;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Content;
using Dalrotix.HtmlParser.TextExtraction;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

/// <summary>
/// Holds no per-call state; the constant template below is the only member shared between calls.
/// </summary>
public static class UrlResourceMapper
{
    /// <summary>
    /// Serves both as the Serilog message template and as the key handed to
    /// RepeatedEventLog.ShouldLog, so changing the text changes which repeated failures are grouped
    /// together.
    /// </summary>
    private const string MapStructuredDataFailedTemplate = "Exception thrown during structured data analysis for {Url}";

    /// <summary>
    /// Mirrors the structured-data analyser's totals and per-type counts onto the resource, and
    /// pulls breadcrumb text and article publish/modify dates from the parsed entities. Any
    /// exception is caught and logged here rather than thrown, so one malformed page cannot stop
    /// the caller.
    /// </summary>
    public static void MapStructuredDataResults(
        this UrlResource urlResource,
        ILogger logger,
        StructuredDataAnalyzerResults structuredDataAnalyzerResults,
        RepeatedEventLog? repeatedEvents = null)
    {
        // Because assignments run in sequence, an exception partway through leaves the fields set
        // before it in place and the rest unchanged.
        try
        {
            // With no graph entities the five summary counters are forced to zero and the method
            // returns. Breadcrumb, dates, SearchFeaturesFound and all per-type counts keep
            // whatever values they already had.
            if (structuredDataAnalyzerResults.GraphEntities.Count == 0)
            {
                // Just to be safe setting to 0.
                urlResource.SchemaEntities = 0;
                urlResource.GoogleSearchFeatures = 0;
                urlResource.SchemaValidationErrors = 0;
                urlResource.GoogleSearchFeatureValidationErrors = 0;
                urlResource.GoogleSearchFeatureValidationWarnings = 0;
                return;
            }

            if (structuredDataAnalyzerResults.Breadcrumbs.Count > 0)
            {
                // Segments are joined with "/" and no escaping. For example ["Home", "Shoes",
                // "Boots"] gives Breadcrumb "Home/Shoes/Boots", BreadcrumbEnd "Boots" and
                // BreadcrumbDepth 3.
                urlResource.Breadcrumb = string.Join("/", structuredDataAnalyzerResults.Breadcrumbs);
                urlResource.BreadcrumbEnd = structuredDataAnalyzerResults.Breadcrumbs[^1];
                urlResource.BreadcrumbDepth = structuredDataAnalyzerResults.Breadcrumbs.Count;
            }

            // Takes the first search feature whose SchemaType is exactly "Article" or
            // "NewsArticle", using an ordinal, case-sensitive match. Only that entity supplies
            // dates, even when a page has several articles.
            var article =
                structuredDataAnalyzerResults.SearchFeatures.FirstOrDefault(e =>
                    e.SchemaType.Equals("Article", StringComparison.Ordinal) ||
                    e.SchemaType.Equals("NewsArticle", StringComparison.Ordinal));
            if (article is not null)
            {
                // Property names are also matched ordinally, so "DatePublished" would not match.
                // The value is turned into text with ToString before parsing.
                var published = article.Properties.FirstOrDefault(p => p.Name.Equals("datePublished", StringComparison.Ordinal));
                if (published?.Value is not null)
                {
                    var publishedVal = published.Value.ToString();
                    // A null format provider means the current culture's date formats are used.
                    // AdjustToUniversal returns strings carrying an offset as UTC. A value that
                    // fails to parse leaves PublishedDateTime untouched rather than clearing it.
                    if (publishedVal.IsNotNullOrEmpty() && DateTime.TryParse(publishedVal, null, DateTimeStyles.AdjustToUniversal, out var publishedDate))
                    {
                        urlResource.PublishedDateTime = publishedDate;
                    }
                }

                // Follows the same lookup-and-parse rules as datePublished, writing
                // ModifiedDateTime only on a successful parse.
                var modified = article.Properties.FirstOrDefault(p =>
                    p.Name.Equals("dateModified", StringComparison.Ordinal));
                if (modified?.Value is not null)
                {
                    var modifiedVal = modified.Value.ToString();
                    if (modifiedVal.IsNotNullOrEmpty() && DateTime.TryParse(modifiedVal, null, DateTimeStyles.AdjustToUniversal, out var modifiedDate))
                    {
                        urlResource.ModifiedDateTime = modifiedDate;
                    }
                }
            }

            // Collects the Google search feature name of every graph entity that has one, in graph
            // order and with duplicates kept. Three entities tagged "Product", "Product" and
            // "Breadcrumb" produce "Product, Product, Breadcrumb".
            var searchFeaturesFound = structuredDataAnalyzerResults.GraphEntities
                .Where(g => g.GoogleSearchFeature.IsNotNullOrEmpty())
                .Select(g => g.GoogleSearchFeature)
                .ToList();

            // With no named features, SearchFeaturesFound is left as it was instead of being set
            // to an empty string.
            if (searchFeaturesFound.Count > 0)
            {
                urlResource.SearchFeaturesFound = string.Join(", ", searchFeaturesFound);
            }

            // Assigns the analyser's collection reference itself. Later changes to that list
            // through either object are visible to both.
            urlResource.StructuredDataObjects = structuredDataAnalyzerResults.GraphEntities;
            // These totals and error/warning counts are copied straight across. Passed/failed
            // splits are taken as the analyser computed them, with no recalculation here.
            urlResource.SchemaEntities = structuredDataAnalyzerResults.Entities;
            urlResource.FailedSchemaEntities = structuredDataAnalyzerResults.FailedEntities;
            urlResource.PassedSchemaEntities = structuredDataAnalyzerResults.PassedEntities;
            urlResource.GoogleSearchFeatures = structuredDataAnalyzerResults.GoogleSearchFeatures;
            urlResource.FailedGoogleSearchFeatures = structuredDataAnalyzerResults.FailedGoogleSearchFeatures;
            urlResource.PassedGoogleSearchFeatures = structuredDataAnalyzerResults.PassedGoogleSearchFeatures;
            urlResource.SchemaValidationErrors = structuredDataAnalyzerResults.SchemaValidationErrors;
            urlResource.GoogleSearchFeatureValidationErrors = structuredDataAnalyzerResults.GoogleValidationErrors;
            urlResource.GoogleSearchFeatureValidationWarnings = structuredDataAnalyzerResults.GoogleValidationWarnings;

            // Per schema type counts: one property per supported type, copied one to one. Adding a
            // type means adding a line here and a matching Failed line below.
            urlResource.ArticleEntities = structuredDataAnalyzerResults.ArticleEntities;
            urlResource.BookEntities = structuredDataAnalyzerResults.BookEntities;
            urlResource.BreadcrumbEntities = structuredDataAnalyzerResults.BreadcrumbEntities;
            urlResource.CarouselEntities = structuredDataAnalyzerResults.CarouselEntities;
            urlResource.CourseEntities = structuredDataAnalyzerResults.CourseEntities;
            urlResource.DatasetEntities = structuredDataAnalyzerResults.DatasetEntities;
            urlResource.DiscussionForumEntities = structuredDataAnalyzerResults.DiscussionForumEntities;
            urlResource.EducationQaEntities = structuredDataAnalyzerResults.EducationQaEntities;
            urlResource.EmployerAggregateRatingEntities = structuredDataAnalyzerResults.EmployerAggregateRatingEntities;
            urlResource.EstimatedSalaryEntities = structuredDataAnalyzerResults.EstimatedSalaryEntities;
            urlResource.EventEntities = structuredDataAnalyzerResults.EventEntities;
            urlResource.FactCheckEntities = structuredDataAnalyzerResults.FactCheckEntities;
            urlResource.FaqEntities = structuredDataAnalyzerResults.FaqEntities;
            urlResource.HowToEntities = structuredDataAnalyzerResults.HowToEntities;
            urlResource.ImageEntities = structuredDataAnalyzerResults.ImageEntities;
            urlResource.JobPostingEntities = structuredDataAnalyzerResults.JobPostingEntities;
            urlResource.JobTrainingEntities = structuredDataAnalyzerResults.JobTrainingEntities;
            urlResource.LocalBusinessEntities = structuredDataAnalyzerResults.LocalBusinessEntities;
            urlResource.LogoEntities = structuredDataAnalyzerResults.LogoEntities;
            urlResource.MathSolverEntities = structuredDataAnalyzerResults.MathSolverEntities;
            urlResource.MovieEntities = structuredDataAnalyzerResults.MovieEntities;
            urlResource.PaywalledContentEntities = structuredDataAnalyzerResults.PaywalledContentEntities;
            urlResource.ProductEntities = structuredDataAnalyzerResults.ProductEntities;
            urlResource.ProfilePageEntities = structuredDataAnalyzerResults.ProfilePageEntities;
            urlResource.QAEntities = structuredDataAnalyzerResults.QAEntities;
            urlResource.RecipeEntities = structuredDataAnalyzerResults.RecipeEntities;
            urlResource.ReviewSnippetEntities = structuredDataAnalyzerResults.ReviewSnippetEntities;
            urlResource.SitelinksSearchBoxEntities = structuredDataAnalyzerResults.SitelinksSearchBoxEntities;
            urlResource.SoftwareAppEntities = structuredDataAnalyzerResults.SoftwareAppEntities;
            urlResource.SpeakableEntities = structuredDataAnalyzerResults.SpeakableEntities;
            urlResource.VacationRentalEntities = structuredDataAnalyzerResults.VacationRentalEntities;
            urlResource.VideoEntities = structuredDataAnalyzerResults.VideoEntities;

            // Failed counts per schema type, in the same order as the totals above.
            urlResource.FailedArticleEntities = structuredDataAnalyzerResults.FailedArticleEntities;
            urlResource.FailedBookEntities = structuredDataAnalyzerResults.FailedBookEntities;
            urlResource.FailedBreadcrumbEntities = structuredDataAnalyzerResults.FailedBreadcrumbEntities;
            urlResource.FailedCarouselEntities = structuredDataAnalyzerResults.FailedCarouselEntities;
            urlResource.FailedCourseEntities = structuredDataAnalyzerResults.FailedCourseEntities;
            urlResource.FailedDatasetEntities = structuredDataAnalyzerResults.FailedDatasetEntities;
            urlResource.FailedDiscussionForumEntities = structuredDataAnalyzerResults.FailedDiscussionForumEntities;
            urlResource.FailedEducationQaEntities = structuredDataAnalyzerResults.FailedEducationQaEntities;
            urlResource.FailedEmployerAggregateRatingEntities = structuredDataAnalyzerResults.FailedEmployerAggregateRatingEntities;
            urlResource.FailedEstimatedSalaryEntities = structuredDataAnalyzerResults.FailedEstimatedSalaryEntities;
            urlResource.FailedEventEntities = structuredDataAnalyzerResults.FailedEventEntities;
            urlResource.FailedFactCheckEntities = structuredDataAnalyzerResults.FailedFactCheckEntities;
            urlResource.FailedFaqEntities = structuredDataAnalyzerResults.FailedFaqEntities;
            urlResource.FailedHowToEntities = structuredDataAnalyzerResults.FailedHowToEntities;
            urlResource.FailedImageEntities = structuredDataAnalyzerResults.FailedImageEntities;
            urlResource.FailedJobPostingEntities = structuredDataAnalyzerResults.FailedJobPostingEntities;
            urlResource.FailedJobTrainingEntities = structuredDataAnalyzerResults.FailedJobTrainingEntities;
            urlResource.FailedLocalBusinessEntities = structuredDataAnalyzerResults.FailedLocalBusinessEntities;
            urlResource.FailedLogoEntities = structuredDataAnalyzerResults.FailedLogoEntities;
            urlResource.FailedMathSolverEntities = structuredDataAnalyzerResults.FailedMathSolverEntities;
            urlResource.FailedMovieEntities = structuredDataAnalyzerResults.FailedMovieEntities;
            urlResource.FailedPaywalledContentEntities = structuredDataAnalyzerResults.FailedPaywalledContentEntities;
            urlResource.FailedProductEntities = structuredDataAnalyzerResults.FailedProductEntities;
            urlResource.FailedProfilePageEntities = structuredDataAnalyzerResults.FailedProfilePageEntities;
            urlResource.FailedQAEntities = structuredDataAnalyzerResults.FailedQAEntities;
            urlResource.FailedRecipeEntities = structuredDataAnalyzerResults.FailedRecipeEntities;
            urlResource.FailedReviewSnippetEntities = structuredDataAnalyzerResults.FailedReviewSnippetEntities;
            urlResource.FailedSitelinksSearchBoxEntities = structuredDataAnalyzerResults.FailedSitelinksSearchBoxEntities;
            urlResource.FailedSoftwareAppEntities = structuredDataAnalyzerResults.FailedSoftwareAppEntities;
            urlResource.FailedSpeakableEntities = structuredDataAnalyzerResults.FailedSpeakableEntities;
            urlResource.FailedVacationRentalEntities = structuredDataAnalyzerResults.FailedVacationRentalEntities;
            urlResource.FailedVideoEntities = structuredDataAnalyzerResults.FailedVideoEntities;
        }
        catch (Exception ex)
        {
            // Logs only when ShouldLog allows it for this template and exception.
            // RepeatedEventLog.None stands in when the caller passes no log. The exception is
            // swallowed either way.
            if ((repeatedEvents ?? RepeatedEventLog.None).ShouldLog(logger,
                    MapStructuredDataFailedTemplate, ex))
            {
                logger.Warning(ex, MapStructuredDataFailedTemplate, urlResource.Url);
            }
        }
    }

    /// <summary>
    /// Compares the raw HTTP response analysis with the rendered values already on the resource. It
    /// records how title, meta description, H1 and word counts differ, as RenderedStatus values and
    /// percentage changes. "Response" fields hold raw values; the unprefixed fields hold the
    /// rendered ones.
    /// </summary>
    public static void MapResponseHtmlDocumentAnalyserResults(this UrlResource urlResource,
        HtmlDocumentAnalyserResults responseResults)
    {
        // Subtracted from the rendered/response ratio, in percent, to turn it into a change. A
        // ratio of 120 becomes +20.
        var changeFloor = 100;

        // Stop, if analysis produced any errors
        if (responseResults.HasError)
        {
            // Nothing is written on error, so every Response* field, status and change percentage
            // keeps its previous value.
            return;
        }

        // Without head results the title and meta description statuses are not touched.
        if (responseResults.HeadAnalyserResults != null)
        {
            urlResource.ResponseTitle = responseResults.HeadAnalyserResults.Title;
            var responseTitleCount = responseResults.HeadAnalyserResults.TitleCount;

            if (string.IsNullOrEmpty(urlResource.ResponseTitle) && !string.IsNullOrEmpty(urlResource.Title))
            {
                // Created means the raw response had no title but the rendered page does, so it
                // was added during rendering.
                urlResource.TitleRenderStatus = RenderedStatus.Created;
            }
            else if (string.IsNullOrEmpty(urlResource.Title) && !string.IsNullOrEmpty(urlResource.ResponseTitle))
            {
                // Deleted is the reverse: a title in the raw response that is empty after
                // rendering.
                urlResource.TitleRenderStatus = RenderedStatus.Deleted;
            }
            else
            {
                // Duplicated wins over Modified when rendering raised the title count. For
                // example, TitleCount 2 rendered against 1 in the response gives Duplicated even
                // if the first titles differ. A response count of 0 never counts as duplicated.
                if (responseTitleCount > 0 && urlResource.TitleCount > responseTitleCount)
                {
                    urlResource.TitleRenderStatus = RenderedStatus.Duplicated;
                }
                else if (urlResource.ResponseTitle != null && urlResource.Title != null && !urlResource.ResponseTitle.Equals(urlResource.Title, StringComparison.Ordinal))
                {
                    // Only a non-null, ordinally different pair counts as modified, so a change in
                    // letter case alone is reported.
                    urlResource.TitleRenderStatus = RenderedStatus.Modified;
                }
                else
                {
                    // Reached when both titles are equal, or when both are null or empty, for
                    // example null against "".
                    urlResource.TitleRenderStatus = RenderedStatus.NoChange;
                }
            }

            // The meta description uses the same Created/Deleted/Duplicated/Modified/NoChange
            // order as the title, but checks emptiness rather than null before the Modified
            // comparison.
            urlResource.ResponeMetaDescription =
                responseResults.HeadAnalyserResults.MetaDescription;
            var responseMetaDescriptionCount =
                responseResults.HeadAnalyserResults.MetaDescriptionCount;
            if (string.IsNullOrEmpty(urlResource.ResponeMetaDescription) && !string.IsNullOrEmpty(urlResource.MetaDescription))
            {
                urlResource.MetaDescriptionRenderedStatus = RenderedStatus.Created;
            }
            else if (string.IsNullOrEmpty(urlResource.MetaDescription) && !string.IsNullOrEmpty(urlResource.ResponeMetaDescription))
            {
                urlResource.MetaDescriptionRenderedStatus = RenderedStatus.Deleted;
            }
            else
            {
                if (responseMetaDescriptionCount > 0 &&
                    urlResource.MetaDescriptionCount > responseMetaDescriptionCount)
                {
                    // Rendering produced more meta description tags than the response had, for
                    // example 3 against 1.
                    urlResource.MetaDescriptionRenderedStatus = RenderedStatus.Duplicated;
                }
                else if (!string.IsNullOrEmpty(urlResource.ResponeMetaDescription) && !string.IsNullOrEmpty(urlResource.ResponeMetaDescription) && !urlResource.ResponeMetaDescription.Equals(urlResource.MetaDescription, StringComparison.Ordinal))
                {
                    urlResource.MetaDescriptionRenderedStatus = RenderedStatus.Modified;
                }
                else
                {
                    urlResource.MetaDescriptionRenderedStatus = RenderedStatus.NoChange;
                }
            }
        }

        // The word-count block derives the response's template word count, then sets three
        // statuses and two percentage changes, each against the matching rendered field.
        if (responseResults.TextExtractorResults != null)
        {
            urlResource.ResponseTotalWordCount =
                responseResults.TextExtractorResults.TotalDocumentWords;
            urlResource.ResponseWordCount =
                responseResults.TextExtractorResults.TotalContentWords;

            // The template word count is the number of words outside the main content. With no
            // content words, all words are template. A null ResponseWordCount matches none of the
            // three branches and leaves the previous value.
            if (urlResource.ResponseWordCount == 0)
            {
                urlResource.ResponseHtmlTemplateWordCount = urlResource.ResponseTotalWordCount ?? 0;
            }
            else if (urlResource.ResponseWordCount > urlResource.ResponseTotalWordCount)
            {
                // When content words exceed the document total, the excess is stored so the result
                // stays non-negative. For example, content 520 against total 500 gives 20.
                urlResource.ResponseHtmlTemplateWordCount =
                    urlResource.ResponseWordCount - urlResource.ResponseTotalWordCount;
            }
            else if (urlResource.ResponseWordCount > 0 &&
                     urlResource.ResponseTotalWordCount > 0)
            {
                // The usual case: total 500 and content 320 give 180 template words. A null total
                // skips this branch.
                urlResource.ResponseHtmlTemplateWordCount =
                    urlResource.ResponseTotalWordCount -
                    urlResource.ResponseWordCount;
            }

            // When rendering shows template words that the response lacked, the status is Created.
            // Otherwise more rendered words means Created and fewer means Deleted.
            if (urlResource.ResponseHtmlTemplateWordCount == 0 && urlResource.HtmlTemplateWordCount > 0)
            {
                urlResource.HtmlTemplateWordsRenderedStatus = RenderedStatus.Created;
            }
            else
            {
                if (urlResource.ResponseHtmlTemplateWordCount ==
                    urlResource.HtmlTemplateWordCount)
                {
                    urlResource.HtmlTemplateWordsRenderedStatus = RenderedStatus.NoChange;
                }
                else if (urlResource.HtmlTemplateWordCount >
                         urlResource.ResponseHtmlTemplateWordCount)
                {
                    urlResource.HtmlTemplateWordsRenderedStatus =
                        RenderedStatus.Created;
                }
                else if (urlResource.HtmlTemplateWordCount <
                         urlResource.ResponseHtmlTemplateWordCount)
                {
                    urlResource.HtmlTemplateWordsRenderedStatus =
                        RenderedStatus.Deleted;
                }
            }

            // Content words use the same rule: rendered 800 against response 600 gives Created,
            // and 400 against 600 gives Deleted. If either side is null, no branch fires and the
            // status keeps its previous value.
            if (urlResource.ResponseWordCount == 0 && urlResource.WordCount > 0)
            {
                urlResource.WordsRenderedStatus = RenderedStatus.Created;
            }
            else
            {
                if (urlResource.ResponseWordCount ==
                    urlResource.WordCount)
                {
                    urlResource.WordsRenderedStatus = RenderedStatus.NoChange;
                }
                else if (urlResource.WordCount > urlResource.ResponseWordCount)
                {
                    urlResource.WordsRenderedStatus = RenderedStatus.Created;
                }
                else if (urlResource.WordCount < urlResource.ResponseWordCount)
                {
                    urlResource.WordsRenderedStatus = RenderedStatus.Deleted;
                }
            }

            // Same rule for the whole document's word count.
            if (urlResource.ResponseTotalWordCount == 0 &&
                urlResource.TotalWordCount > 0)
            {
                urlResource.TotalWordsRenderedStatus = RenderedStatus.Created;
            }
            else
            {
                if (urlResource.ResponseTotalWordCount ==
                    urlResource.TotalWordCount)
                {
                    urlResource.TotalWordsRenderedStatus = RenderedStatus.NoChange;
                }
                else if (urlResource.TotalWordCount >
                         urlResource.ResponseTotalWordCount)
                {
                    urlResource.TotalWordsRenderedStatus =
                        RenderedStatus.Created;
                }
                else if (urlResource.TotalWordCount <
                         urlResource.ResponseTotalWordCount)
                {
                    urlResource.TotalWordsRenderedStatus =
                        RenderedStatus.Deleted;
                }
            }

            // Equal counts, or a response with no words but a rendered page that has some, give a
            // change of 0 rather than dividing by zero.
            if (urlResource.ResponseTotalWordCount ==
                urlResource.TotalWordCount ||
                (urlResource.ResponseTotalWordCount == 0 &&
                 urlResource.TotalWordCount > 0))
            {
                urlResource.JsTotalWordChange = 0;
            }
            else if (urlResource.ResponseTotalWordCount > 0)
            {
                // The rendered/response ratio as a percentage, computed in decimal and rounded to
                // two places with midpoint values away from zero. Rendered 1200 against response
                // 1000 gives 120.00, which becomes 20.00 after changeFloor. Rendered 500 gives
                // 50.00, which becomes -50.00.
                urlResource.JsTotalWordChange =
                    decimal.Round((decimal)(urlResource.TotalWordCount ?? 0) /
                                  (urlResource.ResponseTotalWordCount ?? 0) *
                                  100, 2,
                        MidpointRounding.AwayFromZero);

                // A ratio that rounds to 0, such as a rendered count of 0 (including null treated
                // as 0), stays 0 instead of becoming -100.
                if (urlResource.JsTotalWordChange != 0)
                {
                    urlResource.JsTotalWordChange =
                        urlResource.JsTotalWordChange - changeFloor;
                }
            }
            else if (urlResource.ResponseTotalWordCount is null ||
                     (urlResource.ResponseTotalWordCount == 0 &&
                      urlResource.TotalWordCount > 0))
            {
                // A null response count, where the two sides differ, also gives 0.
                urlResource.JsTotalWordChange = 0;
            }

            // Content words follow the same formula. Rendered 330 against response 300 gives
            // 110.00, so JsWordChange is 10.00.
            if (urlResource.ResponseWordCount == urlResource.WordCount ||
                (urlResource.ResponseWordCount == 0 && urlResource.WordCount > 0))
            {
                urlResource.JsWordChange = 0;
            }
            else if (urlResource.ResponseWordCount > 0)
            {
                urlResource.JsWordChange =
                    decimal.Round((decimal)(urlResource.WordCount ?? 0) /
                                  (urlResource.ResponseWordCount ?? 0) * 100, 2,
                        MidpointRounding.AwayFromZero);
                if (urlResource.JsWordChange != 0)
                {
                    urlResource.JsWordChange = urlResource.JsWordChange - changeFloor;
                }
            }
            else if (urlResource.ResponseWordCount is null ||
                     (urlResource.ResponseWordCount == 0 &&
                      urlResource.WordCount > 0))
            {
                urlResource.JsWordChange = 0;
            }
        }

        // The H1 comparison has no Duplicated case, only Created, Deleted, Modified and NoChange,
        // in that order of precedence.
        if (responseResults.TextAnalyserResults != null)
        {
            urlResource.ResponseHeader1 = responseResults.TextAnalyserResults.Header1;

            if (string.IsNullOrEmpty(urlResource.ResponseHeader1) && !string.IsNullOrEmpty(urlResource.Header1))
            {
                urlResource.Header1RenderedStatus = RenderedStatus.Created;
            }
            else if (string.IsNullOrEmpty(urlResource.Header1) && !string.IsNullOrEmpty(urlResource.ResponseHeader1))
            {
                urlResource.Header1RenderedStatus = RenderedStatus.Deleted;
            }
            else if (urlResource.ResponseHeader1 != null && urlResource.Header1 != null && !urlResource.ResponseHeader1.Equals(urlResource.Header1, StringComparison.Ordinal))
            {
                // Both sides must be non-null and differ ordinally. Two empty strings, or null
                // against "", fall through to NoChange.
                urlResource.Header1RenderedStatus = RenderedStatus.Modified;
            }
            else
            {
                urlResource.Header1RenderedStatus =
                    RenderedStatus.NoChange;
            }
        }
    }

    /// <summary>
    /// Fills the resource from analysis of the rendered page. The rendered values written here are
    /// what MapResponseHtmlDocumentAnalyserResults later compares the raw response against. The
    /// configuration decides whether image counts are zero-filled and whether page text is kept.
    /// </summary>
    public static void MapRenderedHtmlDocumentAnalyserResults(this UrlResource urlResource,
        HtmlDocumentAnalyserResults renderedResults, IWebsiteAuditorConfiguration configuration)
    {
        // The flag is only ever raised here, never cleared, and it is set even when the analysis
        // also reports an error.
        if (renderedResults.InvalidHtml)
        {
            urlResource.InvalidHtml = true;
        }

        if (renderedResults.HasError)
        {
            return;
        }

        // Zero-fills null counters before any analyser section runs, so counters whose section is
        // missing read 0 rather than null. Sections that do run assign their values
        // unconditionally, which can put a null back.
        SetDefaults(urlResource);

        // Google analytics
        urlResource.GoogleAnalyticsCode = renderedResults.GoogleAnalyticsCode;
        // The second code and the count are kept alongside the first, so pages carrying more than
        // one analytics code can be flagged.
        urlResource.GoogleAnalyticsCodeSecond = renderedResults.GoogleAnalyticsCodeSecond;
        urlResource.GoogleAnalyticsCodeCount = renderedResults.GoogleAnalyticsCodeCount;

        // Google tag manager
        urlResource.GoogleTagManagerCode = renderedResults.GoogleTagManagerCode;
        urlResource.GoogleTagManagerCodeSecond = renderedResults.GoogleTagManagerCodeSecond;
        urlResource.GoogleTagManagerCount = renderedResults.GoogleTagManagerCodeCount;

        // Head analyser
        if (renderedResults.HeadAnalyserResults != null)
        {
            // Every head field is copied as is. A null result section leaves these fields as they
            // were, apart from the zero-filled counts.
            urlResource.ContainsInvalidHeadElements =
                renderedResults.HeadAnalyserResults.ContainsInvalidHeadElements;
            urlResource.InvalidHeadElements = renderedResults.HeadAnalyserResults.InvalidHeadElements;
            urlResource.HeadElementContainsNoScript =
                renderedResults.HeadAnalyserResults.HeadElementContainsNoScript;
            urlResource.HeadElementContainsNoScriptWithImage =
                renderedResults.HeadAnalyserResults.HeadElementContainsNoScriptWithImage;
            urlResource.BaseUrl = renderedResults.HeadAnalyserResults.BaseHref;
            urlResource.BaseUrlMalformedOrEmpty =
                renderedResults.HeadAnalyserResults.BaseHrefMalformedOrEmpty;
            urlResource.BaseFoundMoreThanOnce =
                renderedResults.HeadAnalyserResults.BaseHrefFoundMoreThanOnce;
            urlResource.BaseFoundMoreThanOnceAndDiffers =
                renderedResults.HeadAnalyserResults.BaseHrefFoundMoreThanOnceAndDiffers;
            // Overwrites any dates set from structured-data articles, including replacing them
            // with null when the head has none.
            urlResource.PublishedDateTime = renderedResults.HeadAnalyserResults.PublishedDateTime;
            urlResource.ModifiedDateTime = renderedResults.HeadAnalyserResults.ModifiedDateTime;
            // Title and TitleCount become the rendered baseline for the title status in the
            // response mapping.
            urlResource.Title = renderedResults.HeadAnalyserResults.Title;
            urlResource.TitleCount = renderedResults.HeadAnalyserResults.TitleCount;
            urlResource.TitleLength = renderedResults.HeadAnalyserResults.TitleLength;
            urlResource.TitleOutsideOfHead =
                renderedResults.HeadAnalyserResults.TitleOutsideOfHead;
            urlResource.TitleFoundMoreThanOnce =
                renderedResults.HeadAnalyserResults.TitleFoundMoreThanOnce;
            urlResource.TitleSecond = renderedResults.HeadAnalyserResults.TitleSecond;
            urlResource.MetaDescription =
                renderedResults.HeadAnalyserResults.MetaDescription;
            urlResource.MetaDescriptionCount =
                renderedResults.HeadAnalyserResults.MetaDescriptionCount;
            urlResource.MetaDescriptionLength =
                renderedResults.HeadAnalyserResults.MetaDescriptionLength;
            urlResource.MetaDescriptionOutsideOfHead =
                renderedResults.HeadAnalyserResults.MetaDescriptionOutsideOfHead;
            urlResource.MetaDescriptionFoundMoreThanOnce =
                renderedResults.HeadAnalyserResults.MetaDescriptionFoundMoreThanOnce;
            urlResource.OpenGraphTagsOutsideOfHead =
                renderedResults.HeadAnalyserResults.OpenGraphTagsOutsideOfHead;
            urlResource.XCardsOutsideOfHead = renderedResults.HeadAnalyserResults.XCardsOutsideOfHead;
        }

        // Duplicate Content Hashes
        if (renderedResults.DuplicateContentHashes != null)
        {
            // Stores the hashes as produced, one per text region, with no further processing here.
            urlResource.MinHash = renderedResults.DuplicateContentHashes.MinHash;
            urlResource.TitleHash = renderedResults.DuplicateContentHashes.TitleHash;
            urlResource.MetaDescriptionHash = renderedResults.DuplicateContentHashes.MetaDescriptionHash;
            urlResource.Header1Hash = renderedResults.DuplicateContentHashes.Header1Hash;
            urlResource.BodyTextHash = renderedResults.DuplicateContentHashes.BodyHash;
            urlResource.HtmlTextHash = renderedResults.DuplicateContentHashes.HtmlHash;
        }

        // Image analyser
        if (renderedResults.ImageAnalyserResults != null)
        {
            // These assignments can put null back over the zeros from SetDefaults.
            urlResource.ImageCount = renderedResults.ImageAnalyserResults.Total;
            urlResource.ImagesWithoutAltText = renderedResults.ImageAnalyserResults.WithoutAltText;

            // When an SEO audit or resource analysis is enabled, null image counts are reset to 0
            // so reports see a number.
            if (configuration.DoSeoAudit || configuration.ResourceAnalysis)
            {
                if (urlResource.ImageCount is null)
                {
                    urlResource.ImageCount = 0;
                }

                if (urlResource.ImagesWithoutAltText is null)
                {
                    urlResource.ImagesWithoutAltText = 0;
                }
            }
        }

        // Spell check
        if (renderedResults.SpellCheckResults != null)
        {
            // Keeps the full spell-check result and copies its totals into flat fields.
            // DistinctSpellingErrors feeds UniqueSpellingErrors.
            urlResource.SpellingResult = renderedResults.SpellCheckResults;
            urlResource.TotalSpellingErrors = renderedResults.SpellCheckResults.TotalSpellingErrors;
            urlResource.UniqueSpellingErrors = renderedResults.SpellCheckResults.DistinctSpellingErrors;
            urlResource.TitleSpellingErrors = renderedResults.SpellCheckResults.TitleSpellingErrors;
            urlResource.DescriptionSpellingErrors = renderedResults.SpellCheckResults.DescriptionSpellingErrors;
            urlResource.BodySpellingErrors = renderedResults.SpellCheckResults.BodySpellingErrors;
        }

        // Readability analyser
        if (renderedResults.ReadabilityAnalyserResults != null)
        {
            // Readability figures are copied directly, with no rounding or defaults applied here.
            urlResource.ReadingTime = renderedResults.ReadabilityAnalyserResults.ReadingTime;
            urlResource.SentenceCount = renderedResults.ReadabilityAnalyserResults.SentenceCount;
            urlResource.ParagraphCount = renderedResults.ReadabilityAnalyserResults.ParagraphCount;
            urlResource.Sentiment = renderedResults.ReadabilityAnalyserResults.Sentiment;
            urlResource.FleschKincaidReadingEase =
                renderedResults.ReadabilityAnalyserResults.FleschKincaidReadingEase;
        }

        // Text analyser
        if (renderedResults.TextAnalyserResults != null)
        {
            // Header1 and the word counts below are the rendered baseline for the H1 and word
            // statuses in the response mapping.
            urlResource.ContainsSoft404Phrase =
                renderedResults.TextAnalyserResults.ContainsSoft404Found;
            urlResource.ContainsLoremIpsum = renderedResults.TextAnalyserResults.ContainsLoremIpsum;
            urlResource.HeaderCount = renderedResults.TextAnalyserResults.HeaderCount;
            urlResource.Header1 = renderedResults.TextAnalyserResults.Header1;
            urlResource.Header1Length = renderedResults.TextAnalyserResults.Header1Length;
            urlResource.Header1WordCount = renderedResults.TextAnalyserResults.Header1WordCount;
            urlResource.Header1Second = renderedResults.TextAnalyserResults.Header1Second;
            urlResource.Header1FoundMoreThanOnce =
                renderedResults.TextAnalyserResults.Header1FoundMoreThanOnce;
            urlResource.Header2 = renderedResults.TextAnalyserResults.Header2;
            urlResource.Header2Second = renderedResults.TextAnalyserResults.Header2Second;
            // Heading-level counts are zero-filled inline, unlike HeaderCount, which can become
            // null again if the analyser reports none.
            urlResource.Header1Count = renderedResults.TextAnalyserResults.Header1Count ?? 0;
            urlResource.Header2Count = renderedResults.TextAnalyserResults.Header2Count ?? 0;
            urlResource.Header3Count = renderedResults.TextAnalyserResults.Header3Count ?? 0;
            urlResource.Header4Count = renderedResults.TextAnalyserResults.Header4Count ?? 0;
            urlResource.Header5Count = renderedResults.TextAnalyserResults.Header5Count ?? 0;
            urlResource.Header6Count = renderedResults.TextAnalyserResults.Header6Count ?? 0;
        }

        // Text extractor
        if (renderedResults.TextExtractorResults != null)
        {
            // The same template-word derivation as the response mapping, applied to rendered
            // counts. Total 500 and content 320 give HtmlTemplateWordCount 180. With no content
            // words, all 500 are template words.
            urlResource.TotalWordCount = renderedResults.TextExtractorResults.TotalDocumentWords;
            urlResource.WordCount = renderedResults.TextExtractorResults.TotalContentWords;

            if (urlResource.WordCount == 0)
            {
                urlResource.HtmlTemplateWordCount = urlResource.TotalWordCount ?? 0;
            }
            else if (urlResource.WordCount > urlResource.TotalWordCount)
            {
                urlResource.HtmlTemplateWordCount =
                    urlResource.WordCount - urlResource.TotalWordCount;
            }
            else if (urlResource.WordCount > 0 && urlResource.TotalWordCount > 0)
            {
                urlResource.HtmlTemplateWordCount =
                    urlResource.TotalWordCount -
                    urlResource.WordCount;
            }

            // The page text is stored only when SaveContent is enabled. Otherwise Text keeps its
            // previous value.
            if (configuration.SaveContent)
            {
                // Switch the extracted text to text/plain to save some space
                urlResource.Text = renderedResults.TextExtractorResults.Text.BuildText();
            }
        }

        // Calculate pagination
        urlResource.ContainPaginationsHtmlElement = renderedResults.ContainPaginationHtmlElement;
        // Either pagination signal can be null when the analyser did not decide.
        urlResource.ContainPaginationsCanonical = renderedResults.ContainPaginationCanonical;
        // True only when a pagination element exists and the canonical check is explicitly false.
        // A null canonical result gives false.
        urlResource.ContainPaginationsHtmlElementWithoutCanonical =
            urlResource.ContainPaginationsHtmlElement == true &&
            urlResource.ContainPaginationsCanonical is false;

        // If we don't have pagination data from the page, check is if we can determine this some other way
        if (urlResource.IsPaginated is null || urlResource.IsPaginated is false)
        {
            // Only fills a null or false value. A true IsPaginated already on the resource is
            // never lowered, while a false one can be raised by either HTML signal.
            urlResource.IsPaginated = (urlResource.ContainPaginationsHtmlElement ?? false) ||
                                      (urlResource.ContainPaginationsCanonical ?? false);
        }
    }

    /// <summary>
    /// Sets each listed counter to 0 only when it is null, so existing values, including ones from
    /// an earlier pass, are kept.
    /// </summary>
    private static void SetDefaults(UrlResource urlResource)
    {
        urlResource.HeaderCount ??= 0;
        urlResource.Header1Count ??= 0;
        urlResource.TotalWordCount ??= 0;
        urlResource.WordCount ??= 0;
        urlResource.SentenceCount ??= 0;
        urlResource.ParagraphCount ??= 0;
        urlResource.Header2Count ??= 0;
        urlResource.Header3Count ??= 0;
        urlResource.Header4Count ??= 0;
        urlResource.Header5Count ??= 0;
        urlResource.Header6Count ??= 0;
        urlResource.TitleCount ??= 0;
        urlResource.MetaDescriptionCount ??= 0;
        urlResource.GoogleAnalyticsCodeCount ??= 0;
        urlResource.GoogleTagManagerCount ??= 0;
        urlResource.ImageCount ??= 0;
        urlResource.ImagesWithoutAltText ??= 0;
    }
}
