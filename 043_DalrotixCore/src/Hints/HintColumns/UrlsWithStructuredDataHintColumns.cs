/*
 * Lists the hint columns for URLs that carry structured data. Six fixed columns come first. After
 * them comes one entity column for each distinct Google search feature stored in the
 * StructuredDataObject table with IsGoogleFeature = 1. For example, stored features "Recipe" and
 * "Video" give eight columns, ending with RecipeEntities and VideoEntities. The features are
 * matched by exact, case-sensitive label, and a label with no case adds no column.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using StructuredDataObject = Dalrotix.Analysers.StructuredData.StructuredDataObject;

namespace Dalrotix.Core.Hints.HintColumns;

public class UrlsWithStructuredDataHintColumns : ICustomHintColumns
{
	public List<string> GetColumns(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession processDatabaseSession)
	{
		// The lambda is static, so it captures no state and takes only the connection and
		// transaction it is given.
		var cols = processDatabaseSession.Query(static (connection, transaction) =>
		{
			return connection.Query<string>(@$"SELECT DISTINCT GoogleSearchFeature FROM {nameof(StructuredDataObject)} WHERE GoogleSearchFeature IS NOT NULL AND IsGoogleFeature = 1",
				transaction: transaction).AsList();
		});
		// Ordinal comparison keeps the set case-sensitive, which matches the switch labels.
		// HashSet enumeration order is unspecified, so the order of the added feature columns is
		// not fixed.
		var googleFeatures = new HashSet<string>(cols, StringComparer.Ordinal);

		var columns = new List<string>
		{
			"SchemaEntities",
			"SchemaValidationErrors",
			"SearchFeaturesFound",
			"GoogleSearchFeatures",
			"GoogleSearchFeatureValidationErrors",
			"GoogleSearchFeatureValidationWarnings"
		};

		foreach (var googleFeature in googleFeatures)
		{
			switch (googleFeature)
			{
				case "Article":
					columns.Add("ArticleEntities");
					break;
				case "Carousel":
					columns.Add("CarouselEntities");
					break;
				case "Course":
					columns.Add("CourseEntities");
					break;
				case "Dataset":
					columns.Add("DatasetEntities");
					break;
				case "Discussion Forum":
					columns.Add("DiscussionForumEntities");
					break;
				case "Education Q&A":
					columns.Add("EducationQaEntities");
					break;
				case "Event":
					columns.Add("EventEntities");
					break;
				case "ImageObject":
					columns.Add("ImageEntities");
					break;
				case "Movie":
					columns.Add("MovieEntities");
					break;
				case "Subscription and Paywalled Content":
					columns.Add("PaywalledContentEntities");
					break;
				case "Product":
					columns.Add("ProductEntities");
					break;
				case "Profile Page":
					columns.Add("ProfilePageEntities");
					break;
				case "Recipe":
					columns.Add("RecipeEntities");
					break;
				case "Review Snippet":
					columns.Add("ReviewSnippetEntities");
					break;
				case "Breadcrumb":
					columns.Add("BreadcrumbEntities");
					break;
				case "Employer Aggregate Rating":
					columns.Add("EmployerAggregateRatingEntities");
					break;
				case "Job Posting":
					columns.Add("JobPostingEntities");
					break;
				case "Local Business":
					columns.Add("LocalBusinessEntities");
					break;
				case "Logo":
					columns.Add("LogoEntities");
					break;
				case "MathSolver":
					columns.Add("MathSolverEntities");
					break;
				case "Q&A":
					columns.Add("QAEntities");
					break;
				case "Software App":
					columns.Add("SoftwareAppEntities");
					break;
				case "Speakable":
					columns.Add("SpeakableEntities");
					break;
				case "Vacation Rental":
					columns.Add("VacationRentalEntities");
					break;
				case "Video":
					columns.Add("VideoEntities");
					break;
				default:
					break;
			}
		}

		return columns;
	}
}
