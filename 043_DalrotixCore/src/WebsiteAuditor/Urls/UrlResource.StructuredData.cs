/*
 * Holds per-URL structured-data results as plain settable properties on one part of the partial
 * UrlResource class, with no logic of its own. Each property carries the AuditTypeScope.Schema
 * tag. Most also carry a ReportColumn attribute that places them in the "Structured Data" group
 * with ReportUrlScope.Internal. Other code assigns the values and reads these attribute
 * declarations. Almost every property is a nullable int, so a null stays distinct from a count of
 * zero. The per-type entity counts come first, followed by their failed counterparts in the same
 * order.
 */
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Urls
{
    public sealed partial class UrlResource
    {
        /// <summary>
        /// Every ReportColumn in this file uses the same group string and the Internal scope. A new
        /// property meant to join this report group should copy both, plus the Schema scope tag
        /// that every property here carries.
        /// </summary>
        [ReportColumn("Schema Entities (Passed)", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? PassedSchemaEntities { get; set; }

        /// <summary>
        /// The passed and failed variants are declared right after this total. Nothing here ties
        /// the three together, so whatever assigns them decides whether passed plus failed adds up
        /// to the total.
        /// </summary>
        [ReportColumn("Search Features", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? GoogleSearchFeatures { get; set; }

        [ReportColumn("Search Features (Failed)", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedGoogleSearchFeatures { get; set; }

        [ReportColumn("Search Features (Passed)", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? PassedGoogleSearchFeatures { get; set; }

        /// <summary>
        /// This count is kept apart from the search feature errors and warnings declared below. No
        /// property in this file sums or derives one from another.
        /// </summary>
        [ReportColumn("Schema Errors", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? SchemaValidationErrors { get; set; }

        /// <summary>
        /// This is the only string property in this file. It can be null or empty regardless of the
        /// numeric counts beside it, and its text format is decided by whichever code assigns it.
        /// </summary>
        [ReportColumn("Search Features Found", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public string SearchFeaturesFound { get; set; }

        [ReportColumn("Search Feature Errors", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? GoogleSearchFeatureValidationErrors { get; set; }

        [ReportColumn("Search Feature Warnings", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? GoogleSearchFeatureValidationWarnings { get; set; }

        /// <summary>
        /// The per-type entity counts start here. The heading text does not always follow the
        /// property name ("Articles" for ArticleEntities, "JobPosting" with no space), so rename by
        /// property name rather than by heading.
        /// </summary>
        [ReportColumn("Articles", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? ArticleEntities { get; set; }

        /// <summary>
        /// BookEntities has the Schema tag but no ReportColumn attribute, unlike its neighbours, so
        /// it is not declared as a report column. Several other types further down are declared the
        /// same way.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? BookEntities { get; set; }

        [ReportColumn("Breadcrumb", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? BreadcrumbEntities { get; set; }

        [ReportColumn("Carousel", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? CarouselEntities { get; set; }

        [ReportColumn("Course", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? CourseEntities { get; set; }

        [ReportColumn("Dataset", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? DatasetEntities { get; set; }

        [ReportColumn("Discussion Forum", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? DiscussionForumEntities { get; set; }

        [ReportColumn("Education Q&A", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? EducationQaEntities { get; set; }

        [ReportColumn("Employer Aggregate Rating", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? EmployerAggregateRatingEntities { get; set; }

        /// <summary>
        /// Like BookEntities, this count has the Schema tag only and no report column.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? EstimatedSalaryEntities { get; set; }

        [ReportColumn("Event", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? EventEntities { get; set; }

        /// <summary>
        /// FactCheckEntities, FaqEntities and HowToEntities all lack a ReportColumn attribute, so
        /// three consecutive types here have no declared heading.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FactCheckEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FaqEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? HowToEntities { get; set; }

        [ReportColumn("Image", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? ImageEntities { get; set; }

        [ReportColumn("JobPosting", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? JobPostingEntities { get; set; }

        /// <summary>
        /// JobTrainingEntities sits between two reported types but carries only the Schema tag.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? JobTrainingEntities { get; set; }

        [ReportColumn("Local Business", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? LocalBusinessEntities { get; set; }

        [ReportColumn("Logo", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? LogoEntities { get; set; }

        [ReportColumn("Math Solver", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? MathSolverEntities { get; set; }

        [ReportColumn("Movie", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? MovieEntities { get; set; }

        /// <summary>
        /// The heading text here differs most from the property name. Anything that matches a
        /// column by its heading will see the long text, not the word in the property name.
        /// </summary>
        [ReportColumn("Subscription and Paywalled Content", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? PaywalledContentEntities { get; set; }

        [ReportColumn("Product", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? ProductEntities { get; set; }

        [ReportColumn("Profile Page", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? ProfilePageEntities { get; set; }

        [ReportColumn("Q&A", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? QAEntities { get; set; }

        [ReportColumn("Recipe", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? RecipeEntities { get; set; }

        [ReportColumn("Review Snippet", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? ReviewSnippetEntities { get; set; }

        /// <summary>
        /// SitelinksSearchBoxEntities is the last type in the list with no report column.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? SitelinksSearchBoxEntities { get; set; }

        [ReportColumn("Software APP", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? SoftwareAppEntities { get; set; }

        [ReportColumn("Speakable", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? SpeakableEntities { get; set; }

        [ReportColumn("Vacation Rental", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? VacationRentalEntities { get; set; }

        [ReportColumn("Video", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? VideoEntities { get; set; }

        /// <summary>
        /// The failed counterparts begin here, in the same alphabetical order as the totals from
        /// Article through HowTo. Their headings are mostly plural, while the totals' headings are
        /// mostly singular. Adding a type therefore means declaring two separate properties, each
        /// with its own attributes.
        /// </summary>
        [ReportColumn("Articles (Failed)", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedArticleEntities { get; set; }

        /// <summary>
        /// This mirrors BookEntities: it has the Schema tag and no ReportColumn, so the total and
        /// the failed count for this type stay consistent in how they are declared.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedBookEntities { get; set; }

        [ReportColumn("Breadcrumbs (Failed)", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedBreadcrumbEntities { get; set; }

        [ReportColumn("Carousels (Failed)", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedCarouselEntities { get; set; }

        [ReportColumn("Courses (Failed)", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedCourseEntities { get; set; }

        [ReportColumn("Datasets (Failed)", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedDatasetEntities { get; set; }

        [ReportColumn("Discussion Forums (Failed)", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedDiscussionForumEntities { get; set; }

        [ReportColumn("Education Q&As (Failed)", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedEducationQaEntities { get; set; }

        [ReportColumn("Employer Aggregate Ratings (Failed)", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedEmployerAggregateRatingEntities { get; set; }

        /// <summary>
        /// This matches EstimatedSalaryEntities, which also has no report column.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedEstimatedSalaryEntities { get; set; }

        [ReportColumn("Events (Failed)", "Structured Data", scope: ReportUrlScope.Internal)]
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedEventEntities { get; set; }
        /// <summary>
        /// The failed FactCheck, Faq and HowTo counts follow their totals in having only the Schema
        /// tag.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedFactCheckEntities { get; set; }

        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedFaqEntities { get; set; }

        /// <summary>
        /// This is the last property in this part of the class. Like its total, HowToEntities, it
        /// has no ReportColumn attribute.
        /// </summary>
        [AuditTypeScope(AuditTypeScope.Schema)]
        public int? FailedHowToEntities { get; set; }
    }
}
