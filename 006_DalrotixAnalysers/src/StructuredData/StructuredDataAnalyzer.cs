/*
 * Analyses the structured data of one HTML document and turns the validated objects into summary
 * counts. Analyse parses the document, validates the parsed objects with an AMP flag, and can also
 * build a UI graph. It then hands the objects to BuildAndCombine, which walks each root and its
 * nested objects through TotalUp and adds every counted entity to one results object. A failure at
 * any stage is logged when RepeatedEventLog allows and becomes an empty result instead of an
 * exception. The _uniqueEntities set is instance state reset by each BuildAndCombine call, so
 * concurrent calls on one instance would share and replace it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using Dalrotix.Analysers.StructuredData.Parser;
using Dalrotix.Analysers.StructuredData.SchemaOrg;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.QueryExtensions;

namespace Dalrotix.Analysers.StructuredData
{
    public sealed class StructuredDataAnalyzerOptions
    {
        /// <summary>
        /// Defaults to true; Analyse passes it to BuildAndCombine, which gathers breadcrumb names
        /// only when it is set.
        /// </summary>
        public bool CollectBreadcrumbs { get; set; } = true;
    }

    public sealed class StructuredDataAnalyzer
    {
        /// <summary>
        /// Each template serves as the key given to ShouldLog and as the logged message, so one
        /// string identifies the event in both places.
        /// </summary>
        internal const string ParseFailedTemplate = "Structured data analyzer error for {Url}";
        internal const string AnalyseFailedTemplate = "Exception thrown when analyzing structured data for {Url}";
        internal const string BuildAndCombineFailedTemplate = "Exception thrown in BuildAndCombine in the SchemaAnalyzer";
        internal const string AddBreadcrumbsFailedTemplate = "Exception thrown when adding breadcrumbs";

        private readonly ILogger _logger;
        private readonly StructuredDataAnalyzerOptions _options;
        private readonly RepeatedEventLog _repeatedEvents;

        /// <summary>
        /// Entity ids seen during one BuildAndCombine call. It is non-null only while that call
        /// runs, and BuildAndCombine is the only caller of TotalUp, which relies on it.
        /// </summary>
        private HashSet<string>? _uniqueEntities;
        private readonly bool _initialized;

        public StructuredDataAnalyzer(
            ILogger logger,
            StructuredDataAnalyzerOptions options,
            RepeatedEventLog? repeatedEvents = null)
        {
            // _initialized is still its default false inside the constructor, so the check always
            // passes and SchemaJsonReader.BuildSchema runs for every new analyser.
            if (!_initialized)
            {
                _initialized = SchemaJsonReader.BuildSchema(logger);
            }
            // ForContext tags each log entry from this instance with the analyser type.
            _logger = logger.ForContext<StructuredDataAnalyzer>();
            _options = options;
            _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
        }

        internal RepeatedEventLog RepeatedEventsForDiagnostics => _repeatedEvents;

        /// <summary>
        /// Returns an empty result, never an exception, when parsing fails or any step throws; a
        /// missing urlHash becomes 0.
        /// </summary>
        public StructuredDataAnalyzerResults Analyse(
            IQueryableHtmlDocument document,
            Uri? uri = null,
            long? urlHash = null,
            bool buildUiData = false,
            long? templateNumber = null)
        {
            try
            {
                // One settings object goes to both parser and validator, so both see the same URI,
                // template number and repeated-event log.
                var settings = new ValidatorSettings
                {
                    CollectGoogleRecommnedations = true,
                    UrlHash = urlHash ?? 0,
                    TemplateNumber = templateNumber,
                    Uri = uri,
                    RepeatedEvents = _repeatedEvents
                };

                var parser = new StructuredDataHtmlParser(_logger, settings);
                var parseResult = parser.Parse(document, out var parseError);
                // A parse error comes back through the out parameter instead of being thrown;
                // nothing is validated in that case.
                if (parseError != null)
                {
                    if (_repeatedEvents.ShouldLog(_logger, ParseFailedTemplate, parseError, (string?)null))
                        _logger.Warning(parseError, ParseFailedTemplate, uri?.AbsoluteUri);
                    return new StructuredDataAnalyzerResults();
                }

                var isAmp = document.IsAmp();

                var validator = new Validator(_logger, settings);
                // The return value is not used; the counts BuildAndCombine reads come from the
                // parsed objects afterwards.
                validator.Validate(parseResult, isAmp);

                // With buildUiData the graph builder's output is totalled instead of the raw parse
                // result, and entities are also collected into SchemaEntities and SearchFeatures.
                if (buildUiData)
                {
                    var graphBuilder = new StructuredDataGraphBuilder();
                    var uiData = graphBuilder.Build(parseResult);
                    return BuildAndCombine(uiData, true, _options.CollectBreadcrumbs);
                }

                return BuildAndCombine(parseResult, false, _options.CollectBreadcrumbs);
            }
            catch (Exception exc)
            {
                if (_repeatedEvents.ShouldLog(_logger, AnalyseFailedTemplate, exc, (string?)null))
                    _logger.Warning(exc, AnalyseFailedTemplate, uri?.AbsoluteUri);
                return new StructuredDataAnalyzerResults();
            }
        }

        /// <summary>
        /// Totals a list of entities into a new result. A null list gives an empty result with no
        /// GraphEntities, roots marked IsRef are skipped, and an exception discards any partial
        /// counts in favour of an empty result.
        /// </summary>
        public StructuredDataAnalyzerResults BuildAndCombine(
            List<StructuredDataObject>? entities,
            bool buildUiData,
            bool collectBreadcrumbs)
        {
            try
            {
                // A new set for each call makes duplicate detection cover every root in this list
                // but not earlier calls.
                _uniqueEntities = new HashSet<string>(StringComparer.Ordinal);
                var results = new StructuredDataAnalyzerResults();

                if (entities != null)
                {
                    // GraphEntities holds the list itself, including reference roots that are not
                    // counted.
                    results.GraphEntities = entities;

                    foreach (var structuredDataObject in entities)
                    {
                        if (structuredDataObject.IsRef)
                        {
                            continue;
                        }

                        TotalUp(results, structuredDataObject, buildUiData, collectBreadcrumbs);
                    }
                }

                // The set is dropped after a successful run; after an exception it stays allocated
                // until the next call replaces it.
                _uniqueEntities?.Clear();
                _uniqueEntities = null;

                return results;
            }
            catch (Exception exc)
            {
                if (_repeatedEvents.ShouldLog(_logger, BuildAndCombineFailedTemplate, exc))
                    _logger.Warning(exc, BuildAndCombineFailedTemplate);
                return new StructuredDataAnalyzerResults();
            }
        }

        /// <summary>
        /// Counts an object, then its nested property objects depth-first. Example: root A with id
        /// '#a' nests B, also with id '#a'; A is counted, B is skipped as a repeat, and B's own
        /// nested objects are still visited.
        /// </summary>
        private void TotalUp(
            StructuredDataAnalyzerResults results,
            StructuredDataObject? @object,
            bool buildUiData,
            bool collectBreadcrumbs)
        {
            if (@object == null || @object.IsRef)
            {
                return;
            }

            // An object with no properties is not counted and has no nested objects to visit.
            if (@object.Properties.Count == 0)
            {
                return;
            }

            // An object with a single flat property is counted without the duplicate check, so
            // repeated copies of it each add one.
            if (@object.Properties.Count == 1 && @object.Properties[0].Object == null)
            {
                AddEntityAndMetrics(results, @object, buildUiData, collectBreadcrumbs);
                return;
            }

            // Only objects with a non-empty EntityId take part in duplicate detection; objects
            // without one are always counted.
            if (@object.EntityId.IsNotNullOrEmpty())
            {
                // A repeated id is not counted again, but its children are still walked, so
                // entities nested under the second copy can still be counted.
                if (_uniqueEntities!.Contains(@object.EntityId))
                {
                    foreach (var property in @object.Properties)
                    {
                        TotalUp(results, property.Object, buildUiData, collectBreadcrumbs);
                    }
                    return;
                }
                
                _uniqueEntities.Add(@object.EntityId);
            }

            AddEntityAndMetrics(results, @object, buildUiData, collectBreadcrumbs);

            foreach (var property in @object.Properties)
            {
                TotalUp(results, property.Object, buildUiData, collectBreadcrumbs);
            }
        }

#pragma warning disable IDE0060, MA0051

        /// <summary>
        /// Adds one object's figures to the totals. Each call adds one to Entities and to
        /// PassedEntities or FailedEntities; for a Google feature it also adds to the feature
        /// totals and one per-feature pair. buildUiData only decides whether the object is also
        /// kept in SchemaEntities and SearchFeatures.
        /// </summary>
        private void AddEntityAndMetrics(
            StructuredDataAnalyzerResults results,
            StructuredDataObject @object,
            bool buildUiData,
            bool collectBreadcrumbs)
        {
            if (buildUiData)
            {
                if (@object.IsGoogleFeature)
                {
                    results.SearchFeatures.Add(@object);
                }
                results.SchemaEntities.Add(@object);
            }

            results.GoogleValidationErrors += @object.GoogleValidationErrors;
            results.GoogleValidationWarnings += @object.GoogleValidationWarnings;
            results.SchemaValidationErrors += @object.SchemaValidationErrors;

            results.Entities++;

            // Pass or fail here uses only schema errors: an object with 0 schema errors and 2
            // Google errors adds to PassedEntities and to FailedGoogleSearchFeatures.
            if (@object.SchemaValidationErrors > 0)
            {
                results.FailedEntities++;
            }
            else
            {
                results.PassedEntities++;
            }

            // Google Search Feature
            if (@object.IsGoogleFeature)
            {
                results.GoogleSearchFeatures++;
                if (@object.GoogleValidationErrors > 0)
                {
                    results.FailedGoogleSearchFeatures++;
                }
                else
                {
                    results.PassedGoogleSearchFeatures++;
                }

                var failedGoogleValidationErrors = @object.GoogleValidationErrors > 0;

                // Feature names match exactly and case-sensitively. An unlisted name still counts
                // in GoogleSearchFeatures but in no per-feature total. Each case raises its total
                // and, when the object has Google errors, its Failed counter too, so Failed never
                // exceeds the total.
                switch (@object.GoogleSearchFeature)
                {
                    case "Article":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedArticleEntities++;
                        }

                        results.ArticleEntities++;

                        break;
                    case "Book":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedBookEntities++;
                        }

                        results.BookEntities++;

                        break;
                    case "Course":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedCourseEntities++;
                        }

                        results.CourseEntities++;

                        break;
                    case "Carousel":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedCarouselEntities++;
                        }

                        results.CarouselEntities++;

                        break;
                    case "Dataset":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedDatasetEntities++;
                        }

                        results.DatasetEntities++;

                        break;
                    case "Discussion Forum":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedDiscussionForumEntities++;
                        }

                        results.DiscussionForumEntities++;

                        break;
                    case "Education Q&A":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedEducationQaEntities++;
                        }

                        results.EducationQaEntities++;

                        break;
                    case "Event":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedEventEntities++;
                        }

                        results.EventEntities++;

                        break;
                    case "FAQPage":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedFaqEntities++;
                        }

                        results.FaqEntities++;

                        break;
                    case "How-to":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedHowToEntities++;
                        }

                        results.HowToEntities++;

                        break;
                    case "ImageObject":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedImageEntities++;
                        }

                        results.ImageEntities++;

                        break;
                    case "Movie":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedMovieEntities++;
                        }

                        results.MovieEntities++;

                        break;
                    case "Subscription and Paywalled Content":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedPaywalledContentEntities++;
                        }

                        results.PaywalledContentEntities++;

                        break;
                    case "Product":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedProductEntities++;
                        }

                        results.ProductEntities++;

                        break;
                    case "Profile Page":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedProfilePageEntities++;
                        }

                        results.ProfilePageEntities++;

                        break;
                    case "Recipe":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedRecipeEntities++;
                        }

                        results.RecipeEntities++;

                        break;
                    case "Review Snippet":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedReviewSnippetEntities++;
                        }

                        results.ReviewSnippetEntities++;

                        break;
                    case "Sitelinks Search Box":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedSitelinksSearchBoxEntities++;
                        }

                        results.SitelinksSearchBoxEntities++;

                        break;
                    case "Breadcrumb":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedBreadcrumbEntities++;
                        }

                        results.BreadcrumbEntities++;

                        // Breadcrumb names are gathered only for Breadcrumb features and only when
                        // the option is on.
                        if (collectBreadcrumbs)
                        {
                            AddBreadcrumbs(results.Breadcrumbs, @object);
                        }

                        break;
                    case "Fact Check":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedFactCheckEntities++;
                        }

                        results.FactCheckEntities++;

                        break;
                    case "Job Training":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedJobTrainingEntities++;
                        }

                        results.JobTrainingEntities++;

                        break;
                    case "Employer Aggregate Rating":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedEmployerAggregateRatingEntities++;
                        }

                        results.EmployerAggregateRatingEntities++;

                        break;
                    case "Job Posting":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedJobPostingEntities++;
                        }

                        results.JobPostingEntities++;

                        break;
                    case "Local Business":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedLocalBusinessEntities++;
                        }

                        results.LocalBusinessEntities++;

                        break;
                    case "Logo":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedLogoEntities++;
                        }

                        results.LogoEntities++;

                        break;
                    case "MathSolver":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedMathSolverEntities++;
                        }

                        results.MathSolverEntities++;

                        break;
                    case "Estimated Salary":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedEstimatedSalaryEntities++;
                        }

                        results.EstimatedSalaryEntities++;

                        break;
                    case "Q&A":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedQAEntities++;
                        }

                        results.QAEntities++;

                        break;
                    case "Software App":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedSoftwareAppEntities++;
                        }

                        results.SoftwareAppEntities++;

                        break;
                    case "Speakable":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedSpeakableEntities++;
                        }

                        results.SpeakableEntities++;

                        break;
                    case "Vacation Rental":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedVacationRentalEntities++;
                        }

                        results.VacationRentalEntities++;

                        break;
                    case "Video":
                        if (failedGoogleValidationErrors)
                        {
                            results.FailedVideoEntities++;
                        }

                        results.VideoEntities++;

                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// For each itemListElement nested object, takes its own name, or failing that the name of
        /// its nested item object; an element with neither adds nothing.
        /// </summary>
        public void AddBreadcrumbs(List<string> breadcrumbs, StructuredDataObject @object)
        {
            try
            {
                // Once any name is in the list, later Breadcrumb objects add nothing, so only the
                // first breadcrumb trail with a name is kept.
                if (breadcrumbs.Count > 0)
                {
                    return;
                }

                foreach (var property in @object.Properties)
                {
                    if (property.Object is { } propertyObject && property.Name.Equals("itemListElement", StringComparison.OrdinalIgnoreCase))
                    {
                        var itemListElement = propertyObject.FindProperty("name", StringComparison.OrdinalIgnoreCase);
                        if (itemListElement != null)
                        {
                            // A name property with a null Value adds a null entry, which still
                            // makes the list non-empty.
                            breadcrumbs.Add(itemListElement.Value?.ToString());
                            // An element's own name wins over its item's name, so each element
                            // adds at most one entry.
                            continue;
                        }

                        var nested = propertyObject.FindProperty("item", StringComparison.OrdinalIgnoreCase);
                        if (nested?.Object is { } nestedObject)
                        {
                            itemListElement = nestedObject.FindProperty("name", StringComparison.OrdinalIgnoreCase);
                            if (itemListElement != null)
                            {
                                breadcrumbs.Add(itemListElement.Value?.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Errors are logged when allowed and then swallowed, so names already added stay
                // in the list.
                if (_repeatedEvents.ShouldLog(_logger, AddBreadcrumbsFailedTemplate, exc))
                    _logger.Warning(exc, AddBreadcrumbsFailedTemplate);
            }
        }
    }
}
