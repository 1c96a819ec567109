/*
 * Parses the structured data in a page's rendered DOM, validates it, and adds up entity,
 * pass/fail, error, warning and per-search-feature counts into a StructuredDataAnalyzerResults.
 * The crawler overload of Analyze guards the page, calls the document overload with UI data off,
 * and copies the totals onto the page's UrlResource. The document overload parses and validates,
 * optionally builds a graph, and hands the list to BuildAndCombine, which walks each top-level
 * non-reference entity depth first through TotalUp. TotalUp deduplicates by EntityId through the
 * _uniqueEntities field, which exists only during a BuildAndCombine call, so calls to one instance
 * must not overlap.
 */
using CsQuery;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.StructuredData;
using Dalrotix.StructuredData.Parser;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Dalrotix.Core.StructuredData
{
    class StructuredDataAnalyzer
    {
        private CancellationToken _cancellationToken;

        public StructuredDataAnalyzer(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Crawler entry point: analyses one crawled page and writes the totals onto urlResource.
        /// Parser exceptions from the inner Analyze are not caught here and reach the caller.
        /// </summary>
        public void Analyze(
            IWebsiteAuditorConfiguration configuration,
            CrawledPage crawledPage,
            UrlResource urlResource)
        {
            // With no page or no HTML, urlResource is left exactly as it was, not even zeroed.
            if (crawledPage == null || crawledPage.Content?.HtmlDocument?.Html == null)
            {
                return;
            }

            // The presence check above uses the HTML content, but the analysis reads RenderedDom.
            // With buildUiData false, the flat parsed list is totalled, no graph is built, and the
            // SearchFeatures and SchemaEntities lists stay null.
            var result = Analyze(
                document: crawledPage.RenderedDom,
                configuration: configuration,
                uri: crawledPage.Uri,
                urlHash: crawledPage.UriHash,
                buildUiData: false);

            // With no entities, only these five headline counters are zeroed.
            // StructuredDataObjects, the passed/failed splits and the per-feature counts keep
            // whatever values urlResource already had.
            if (result?.GraphEntities == null || result.GraphEntities.Count == 0)
            {
                urlResource.SchemaEntities = 0;
                urlResource.GoogleSearchFeatures = 0;
                urlResource.SchemaValidationErrors = 0;
                urlResource.GoogleSearchFeatureValidationErrors = 0;
                urlResource.GoogleSearchFeatureValidationWarnings = 0;

                return;
            }

            // This is the whole parsed list, including reference entries that TotalUp skipped.
            urlResource.StructuredDataObjects = result.GraphEntities;

            // For every counted entity TotalUp raises exactly one of failed or passed, so Entities
            // always equals FailedEntities plus PassedEntities.
            urlResource.SchemaEntities = result.Entities;
            urlResource.FailedSchemaEntities = result.FailedEntities;
            urlResource.PassedSchemaEntities = result.PassedEntities;

            // The same split holds for Google features, decided by Google errors only.
            urlResource.GoogleSearchFeatures = result.GoogleSearchFeatures;
            urlResource.FailedGoogleSearchFeatures = result.FailedGoogleSearchFeatures;
            urlResource.PassedGoogleSearchFeatures = result.PassedGoogleSearchFeatures;

            urlResource.SchemaValidationErrors = result.SchemaValidationErrors;
            urlResource.GoogleSearchFeatureValidationErrors = result.GoogleValidationErrors;
            urlResource.GoogleSearchFeatureValidationWarnings = result.GoogleValidationWarnings;

            // A Google feature adds to one of these only when its feature name matches a case in
            // TotalUp's switch. Their sum can therefore be lower than GoogleSearchFeatures.
            urlResource.ArticleEntities = result.ArticleEntities;
            urlResource.BookEntities = result.BookEntities;
            urlResource.BreadcrumbEntities = result.BreadcrumbEntities;
            urlResource.CarouselEntities = result.CarouselEntities;
            urlResource.CourseEntities = result.CourseEntities;
            urlResource.DatasetEntities = result.DatasetEntities;
            urlResource.EmployerAggregateRatingEntities = result.EmployerAggregateRatingEntities;
            urlResource.EstimatedSalaryEntities = result.EstimatedSalaryEntities;
            urlResource.EventEntities = result.EventEntities;
            urlResource.FactCheckEntities = result.FactCheckEntities;
            urlResource.FaqEntities = result.FaqEntities;
            urlResource.HowToEntities = result.HowToEntities;
            urlResource.ImageEntities = result.ImageEntities;
            urlResource.JobPostingEntities = result.JobPostingEntities;
            urlResource.JobTrainingEntities = result.JobTrainingEntities;
            urlResource.LocalBusinessEntities = result.LocalBusinessEntities;
            urlResource.LogoEntities = result.LogoEntities;
            urlResource.MovieEntities = result.MovieEntities;
            urlResource.ProductEntities = result.ProductEntities;
            urlResource.QAEntities = result.QAEntities;
            urlResource.RecipeEntities = result.RecipeEntities;
            urlResource.ReviewSnippetEntities = result.ReviewSnippetEntities;
            urlResource.SitelinksSearchBoxEntities = result.SitelinksSearchBoxEntities;
            urlResource.SoftwareAppEntities = result.SoftwareAppEntities;
            urlResource.SpeakableEntities = result.SpeakableEntities;
            urlResource.VideoEntities = result.VideoEntities;

            // Each failed count is raised together with its total in the same switch case, so it
            // never exceeds the matching total above.
            urlResource.FailedArticleEntities = result.FailedArticleEntities;
            urlResource.FailedBookEntities = result.FailedBookEntities;
            urlResource.FailedBreadcrumbEntities = result.FailedBreadcrumbEntities;
            urlResource.FailedCarouselEntities = result.FailedCarouselEntities;
            urlResource.FailedCourseEntities = result.FailedCourseEntities;
            urlResource.FailedDatasetEntities = result.FailedDatasetEntities;
            urlResource.FailedEmployerAggregateRatingEntities = result.FailedEmployerAggregateRatingEntities;
            urlResource.FailedEstimatedSalaryEntities = result.FailedEstimatedSalaryEntities;
            urlResource.FailedEventEntities = result.FailedEventEntities;
            urlResource.FailedFactCheckEntities = result.FailedFactCheckEntities;
            urlResource.FailedFaqEntities = result.FailedFaqEntities;
            urlResource.FailedHowToEntities = result.FailedHowToEntities;
            urlResource.FailedImageEntities = result.FailedImageEntities;
            urlResource.FailedJobPostingEntities = result.FailedJobPostingEntities;
            urlResource.FailedJobTrainingEntities = result.FailedJobTrainingEntities;
            urlResource.FailedLocalBusinessEntities = result.FailedLocalBusinessEntities;
            urlResource.FailedLogoEntities = result.FailedLogoEntities;
            urlResource.FailedMovieEntities = result.FailedMovieEntities;
            urlResource.FailedProductEntities = result.FailedProductEntities;
            urlResource.FailedQAEntities = result.FailedQAEntities;
            urlResource.FailedRecipeEntities = result.FailedRecipeEntities;
            urlResource.FailedReviewSnippetEntities = result.FailedReviewSnippetEntities;
            urlResource.FailedSitelinksSearchBoxEntities = result.FailedSitelinksSearchBoxEntities;
            urlResource.FailedSoftwareAppEntities = result.FailedSoftwareAppEntities;
            urlResource.FailedSpeakableEntities = result.FailedSpeakableEntities;
            urlResource.FailedVideoEntities = result.FailedVideoEntities;
        }

        /// <summary>
        /// Core analysis: parse, validate, then total. A null urlHash becomes 0, and a parse
        /// failure is rethrown rather than returning partial results.
        /// </summary>
        public StructuredDataAnalyzerResults Analyze(
           CQ document,
           IWebsiteAuditorConfiguration configuration = null,
           Uri uri = null,
           long? urlHash = null,
           bool buildUiData = false)
        {
            // One settings object is shared by the parser and the validator, so both get the same
            // Uri and hash.
            var validatorSettings = new ValidatorSettings
            {
                CollectGoogleRecommnedations = true,
                UrlHash = urlHash ?? 0,
                Uri = uri
            };

            var htmlParser = new HtmlParser(validatorSettings);
            // The parser reports failure through the out parameter, not by throwing. Rethrowing
            // here stops an empty or partial list from being totalled as if the page were fine.
            var entities = htmlParser.Parse(document, out var exception);
            if (exception != null)
            {
                throw exception;
            }

            // The AMP flag comes from the document itself and is passed to Validate with the
            // entities.
            var isAmp = document.IsAmp();

            var validator = new Validator(validatorSettings);
            // The return value is not kept. The totalling below reads the error and warning counts
            // off the entities, so this call has to come before BuildAndCombine.
            validator.Validate(entities, isAmp);

            // On the UI path the validated entities are first turned into a graph, and that graph
            // list becomes GraphEntities and is what gets totalled. The crawler path totals the
            // flat parsed list.
            if (buildUiData)
            {
                var graphBuilder = new StructuredDataGraphBuilder();
                var graphEntities = graphBuilder.Build(entities);
                return BuildAndCombine(graphEntities, buildUiData);
            }

            return BuildAndCombine(entities, buildUiData);
        }

        /// <summary>
        /// EntityIds already counted during the current BuildAndCombine call. It is null outside
        /// that call, so TotalUp reached any other way would throw on the first object that has an
        /// EntityId.
        /// </summary>
        HashSet<string> _uniqueEntities;

        /// <summary>
        /// Builds a fresh results object from the list. A null list gives all-zero counts with
        /// GraphEntities null, which the crawler overload handles like an empty page.
        /// </summary>
        public StructuredDataAnalyzerResults BuildAndCombine(
            List<StructuredDataObject> entities,
            bool buildUiData)
        {
            // A new set for each call keeps deduplication from carrying over from one page to the
            // next.
            _uniqueEntities = new HashSet<string>();

            var result = new StructuredDataAnalyzerResults();

            if (entities != null)
            {
                result.GraphEntities = entities;

                // The UI lists are allocated only under this flag, and TotalUp adds to them only
                // under the same flag, so they are never touched while null.
                if (buildUiData)
                {
                    result.SearchFeatures = new List<StructuredDataObject>();
                    result.SchemaEntities = new List<StructuredDataObject>();
                }

                foreach (var entity in entities)
                {
                    // Top-level references are skipped here. TotalUp checks IsRef again, so nested
                    // references are skipped too.
                    if (entity.IsRef)
                    {
                        continue;
                    }

                    TotalUp(result, entity, buildUiData);
                }
            }

            // The set is released once totalling ends, so ids seen on this page cannot suppress
            // counts for a later one.
            _uniqueEntities?.Clear();
            _uniqueEntities = null;

            return result;
        }

        /// <summary>
        /// Counts one object and then recurses depth first into the objects held by its properties.
        /// An object with an EntityId is counted only the first time that id is seen, while an
        /// object without one is counted every time it is reached. Example: a Product with id "#p"
        /// and a child Offer without an id, listed twice: the first visit counts both (Entities 2),
        /// and the second skips the Product but revisits the Offer (Entities 3).
        /// </summary>
        private void TotalUp(
            StructuredDataAnalyzerResults results, 
            StructuredDataObject @object,
            bool buildUiData)
        {
            // A property that holds no object, or holds a reference, ends this branch without
            // adding to any count.
            if (@object == null || @object.IsRef) return;

            if (Dalrotix.Common.Extensions.StringExtensions.IsNotNullOrEmpty(@object.EntityId))
            {
                // For a repeated id nothing is counted or added to the UI lists, but its children
                // are still visited, so children without ids are counted again.
                if (_uniqueEntities.Contains(@object.EntityId))
                {
                    foreach (var connectedObject in @object.Properties)
                    {
                        TotalUp(results, connectedObject.Object, buildUiData);
                    }

                    return;
                }

                _uniqueEntities.Add(@object.EntityId);
            }

            // Every counted entity goes into SchemaEntities and Google features also go into
            // SearchFeatures, so a feature appears in both lists.
            if (buildUiData)
            {
                if (@object.IsGoogleFeature)
                {
                    results.SearchFeatures.Add(@object);
                }

                results.SchemaEntities.Add(@object);
            }

            // Errors and warnings are summed over every counted entity, nested ones included, not
            // only the top-level ones.
            results.GoogleValidationErrors += @object.GoogleValidationErrors;
            results.GoogleValidationWarnings += @object.GoogleValidationWarnings;
            results.SchemaValidationErrors += @object.SchemaValidationErrors;

            // Pass or fail here depends only on schema errors. Example: an entity with 0 schema
            // errors and 2 Google errors raises PassedEntities, and below it raises
            // FailedGoogleSearchFeatures.
            results.Entities++;
            if (@object.SchemaValidationErrors > 0)
            {
                results.FailedEntities++;
            }
            else
            {
                results.PassedEntities++;
            }

            // Only Google errors fail a feature; warnings add to GoogleValidationWarnings but
            // never turn a pass into a fail.
            if (@object.IsGoogleFeature)
            {
                results.GoogleSearchFeatures += 1;
                if (@object.GoogleValidationErrors > 0)
                {
                    results.FailedGoogleSearchFeatures++;
                }
                else
                {
                    results.PassedGoogleSearchFeatures++;
                }

                var hasError = @object.GoogleValidationErrors > 0;
                // The match is exact and case-sensitive against these literal names: "How-to"
                // feeds HowToEntities, but "HowTo" would match no case. A name with no case, null
                // included, is counted only in the feature totals above.
                switch (@object.GoogleSearchFeature)
                {
                    case "Article":
                        if (hasError) results.FailedArticleEntities++;
                        results.ArticleEntities++;
                        break;
                    case "Book":
                        if (hasError) results.FailedBookEntities++;
                        results.BookEntities++;
                        break;
                    case "Course":
                        if (hasError) results.FailedCourseEntities++;
                        results.CourseEntities++;
                        break;
                    case "Carousel":
                        if (hasError) results.FailedCarouselEntities++;
                        results.CarouselEntities++;
                        break;
                    case "Dataset":
                        if (hasError) results.FailedDatasetEntities++;
                        results.DatasetEntities++;
                        break;
                    case "Event":
                        if (hasError) results.FailedEventEntities++;
                        results.EventEntities++;
                        break;
                    case "FAQPage":
                        if (hasError) results.FailedFaqEntities++;
                        results.FaqEntities++;
                        break;
                    case "How-to":
                        if (hasError) results.FailedHowToEntities++;
                        results.HowToEntities++;
                        break;
                    case "ImageObject":
                        if (hasError) results.FailedImageEntities++;
                        results.ImageEntities++;
                        break;
                    case "Movie":
                        if (hasError) results.FailedMovieEntities++;
                        results.MovieEntities++;
                        break;
                    case "Product":
                        if (hasError) results.FailedProductEntities++;
                        results.ProductEntities++;
                        break;
                    case "Recipe":
                        if (hasError) results.FailedRecipeEntities++;
                        results.RecipeEntities++;
                        break;
                    case "Review":
                        if (hasError) results.FailedReviewSnippetEntities++;
                        results.ReviewSnippetEntities++;
                        break;
                    case "Sitelinks Search Box":
                        if (hasError) results.FailedSitelinksSearchBoxEntities++;
                        results.SitelinksSearchBoxEntities++;
                        break;
                    case "Breadcrumb":
                        if (hasError) results.FailedBreadcrumbEntities++;
                        results.BreadcrumbEntities++;
                        break;
                    case "Fact Check":
                        if (hasError) results.FailedFactCheckEntities++;
                        results.FactCheckEntities++;
                        break;
                    case "Job Training":
                        if (hasError) results.FailedJobTrainingEntities++;
                        results.JobTrainingEntities++;
                        break;
                    case "Employer Aggregate Rating":
                        if (hasError) results.FailedEmployerAggregateRatingEntities++;
                        results.EmployerAggregateRatingEntities++;
                        break;
                    case "Job Posting":
                        if (hasError) results.FailedJobPostingEntities++;
                        results.JobPostingEntities++;
                        break;
                    case "Local Business":
                        if (hasError) results.FailedLocalBusinessEntities++;
                        results.LocalBusinessEntities++;
                        break;
                    case "Logo":
                        if (hasError) results.FailedLogoEntities++;
                        results.LogoEntities++;
                        break;
                    case "Estimated Salary":
                        if (hasError) results.FailedEstimatedSalaryEntities++;
                        results.EstimatedSalaryEntities++;
                        break;
                    case "Q&A":
                        if (hasError) results.FailedQAEntities++;
                        results.QAEntities++;
                        break;
                    case "Software App":
                        if (hasError) results.FailedSoftwareAppEntities++;
                        results.SoftwareAppEntities++;
                        break;
                    case "Speakable":
                        if (hasError) results.FailedSpeakableEntities++;
                        results.SpeakableEntities++;
                        break;
                    case "Video":
                        if (hasError) results.FailedVideoEntities++;
                        results.VideoEntities++;
                        break;
                }
            }

            // Children are totalled after their parent, and each is counted like a top-level
            // entity, subject to the same reference and EntityId checks.
            foreach (var connectedObject in @object.Properties)
            {
                TotalUp(results, connectedObject.Object, buildUiData);
            }
        }
    }

    /// <summary>
    /// Totals from one BuildAndCombine call. Every counter starts at 0 and only ever increases
    /// during TotalUp.
    /// </summary>
    class StructuredDataAnalyzerResults
    {
        public int Entities { get; set; }
        public int FailedEntities { get; set; }
        public int PassedEntities { get; set; }

        public int GoogleSearchFeatures { get; set; }
        public int FailedGoogleSearchFeatures { get; set; }
        public int PassedGoogleSearchFeatures { get; set; }

        public int SchemaValidationErrors { get; set; }
        public int GoogleValidationErrors { get; set; }
        public int GoogleValidationWarnings { get; set; }

        /// <summary>
        /// GraphEntities is the list that was totalled, references included. SearchFeatures and
        /// SchemaEntities are null unless UI data was requested.
        /// </summary>
        public List<StructuredDataObject> GraphEntities { get; set; }
        public List<StructuredDataObject> SearchFeatures { get; set; }
        public List<StructuredDataObject> SchemaEntities { get; set; }

        public int ArticleEntities { get; set; }
        public int BookEntities { get; set; }
        public int BreadcrumbEntities { get; set; }
        public int CarouselEntities { get; set; }
        public int CourseEntities { get; set; }
        public int DatasetEntities { get; set; }
        public int EmployerAggregateRatingEntities { get; set; }
        public int EstimatedSalaryEntities { get; set; }
        public int EventEntities { get; set; }
        public int FactCheckEntities { get; set; }
        public int FaqEntities { get; set; }
        public int HowToEntities { get; set; }
        public int ImageEntities { get; set; }
        public int JobPostingEntities { get; set; }
        public int JobTrainingEntities { get; set; }
        public int LocalBusinessEntities { get; set; }
        public int LogoEntities { get; set; }
        public int MovieEntities { get; set; }
        public int ProductEntities { get; set; }
        public int QAEntities { get; set; }
        public int RecipeEntities { get; set; }
        public int ReviewSnippetEntities { get; set; }
        public int SitelinksSearchBoxEntities { get; set; }
        public int SoftwareAppEntities { get; set; }
        public int SpeakableEntities { get; set; }
        public int VideoEntities { get; set; }

        public int FailedArticleEntities { get; set; }
        public int FailedBookEntities { get; set; }
        public int FailedBreadcrumbEntities { get; set; }
        public int FailedCarouselEntities { get; set; }
        public int FailedCourseEntities { get; set; }
        public int FailedDatasetEntities { get; set; }
        public int FailedEmployerAggregateRatingEntities { get; set; }
        public int FailedEstimatedSalaryEntities { get; set; }
        public int FailedEventEntities { get; set; }
        public int FailedFactCheckEntities { get; set; }
        public int FailedFaqEntities { get; set; }
        public int FailedHowToEntities { get; set; }
        public int FailedImageEntities { get; set; }
        public int FailedJobPostingEntities { get; set; }
        public int FailedJobTrainingEntities { get; set; }
        public int FailedLocalBusinessEntities { get; set; }
        public int FailedLogoEntities { get; set; }
        public int FailedMovieEntities { get; set; }
        public int FailedProductEntities { get; set; }
        public int FailedQAEntities { get; set; }
        public int FailedRecipeEntities { get; set; }
        public int FailedReviewSnippetEntities { get; set; }
        public int FailedSitelinksSearchBoxEntities { get; set; }
        public int FailedSoftwareAppEntities { get; set; }
        public int FailedSpeakableEntities { get; set; }
        public int FailedVideoEntities { get; set; }

        public string HtmlTable { get; set; }
        public string Html { get; set; }

    }
}
