/*
 * Holds the outcome of a structured data analysis as a flat, mutable record of counters, optional
 * HTML strings and lists of StructuredDataObject items. The counters come in three groups: overall
 * totals, a count per entity type, and a matching failed count per type. The code that fills these
 * values is not in this file. The constructor only makes sure the four lists exist, so a new
 * instance starts with zero counts, null HTML and empty lists.
 */
using System.Collections.Generic;

namespace Dalrotix.Analysers.StructuredData;

/// <summary>
/// Record equality compares each property, but the lists compare by reference, so two results with
/// equal counts and separate but identical lists are not equal. A copy made with "with" shares the
/// same list instances.
/// </summary>
public sealed record StructuredDataAnalyzerResults
{
    //main indicators

    public int Entities { get; set; }

    /// <summary>
    /// Every counter starts at zero and holds whatever callers assign. The record never derives or
    /// cross-checks totals, such as failed plus passed against Entities.
    /// </summary>
    public int FailedEntities { get; set; }

    public int PassedEntities { get; set; }

    public int GoogleSearchFeatures { get; set; }

    public int FailedGoogleSearchFeatures { get; set; }

    public int PassedGoogleSearchFeatures { get; set; }

    public int SchemaValidationErrors { get; set; }

    public int GoogleValidationErrors { get; set; }

    public int GoogleValidationWarnings { get; set; }


    //Structured Data Entities analysis

    public int ArticleEntities { get; set; }

    public int BookEntities { get; set; }

    public int BreadcrumbEntities { get; set; }

    public int CarouselEntities { get; set; }

    public int CourseEntities { get; set; }

    public int DatasetEntities { get; set; }

    public int DiscussionForumEntities { get; set; }

    public int EducationQaEntities { get; set; }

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

    public int MathSolverEntities { get; set; }

    public int MovieEntities { get; set; }

    public int PaywalledContentEntities { get; set; }

    public int ProductEntities { get; set; }

    public int ProfilePageEntities { get; set; }

    public int QAEntities { get; set; }

    public int RecipeEntities { get; set; }

    public int ReviewSnippetEntities { get; set; }

    public int SitelinksSearchBoxEntities { get; set; }

    public int SoftwareAppEntities { get; set; }

    public int SpeakableEntities { get; set; }

    public int VacationRentalEntities { get; set; }

    public int VideoEntities { get; set; }


    //Structured Data Failed (validation errors) analysis

    public int FailedArticleEntities { get; set; }

    /// <summary>
    /// The Failed* counters mirror the per-type counters above one for one and in the same order,
    /// so adding an entity type means adding a field to both groups.
    /// </summary>
    public int FailedBookEntities { get; set; }

    public int FailedBreadcrumbEntities { get; set; }

    public int FailedCarouselEntities { get; set; }

    public int FailedCourseEntities { get; set; }

    public int FailedDatasetEntities { get; set; }

    public int FailedDiscussionForumEntities { get; set; }

    public int FailedEducationQaEntities { get; set; }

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

    public int FailedMathSolverEntities { get; set; }

    public int FailedMovieEntities { get; set; }

    public int FailedPaywalledContentEntities { get; set; }

    public int FailedProductEntities { get; set; }

    public int FailedProfilePageEntities { get; set; }

    public int FailedQAEntities { get; set; }

    public int FailedRecipeEntities { get; set; }

    public int FailedReviewSnippetEntities { get; set; }

    public int FailedSitelinksSearchBoxEntities { get; set; }

    public int FailedSoftwareAppEntities { get; set; }

    public int FailedSpeakableEntities { get; set; }

    public int FailedVacationRentalEntities { get; set; }

    public int FailedVideoEntities { get; set; }




    //Other analysis
    public string? HtmlTable { get; set; }

    /// <summary>
    /// Both HTML strings default to null, unlike the lists, so readers must handle an unset value.
    /// </summary>
    public string? Html { get; set; }

    /// <summary>
    /// The type is non-nullable because the constructor always assigns it. The public setter can
    /// still replace the list afterwards.
    /// </summary>
    public List<string> Breadcrumbs { get; set; }

    public List<StructuredDataObject> GraphEntities { get; set; }

    public List<StructuredDataObject> SearchFeatures { get; set; }

    public List<StructuredDataObject> SchemaEntities { get; set; }

    /// <summary>
    /// Starting with empty lists lets callers Add items without null checks. An object initializer
    /// runs after this constructor, so it can replace these lists.
    /// </summary>
    public StructuredDataAnalyzerResults()
    {
        Breadcrumbs = new();
        GraphEntities = new();
        SearchFeatures = new();
        SchemaEntities = new();
    }

}
