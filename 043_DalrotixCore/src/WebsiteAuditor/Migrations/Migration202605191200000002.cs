/*
 * Creates three tables for customer audit results with raw SQL: one summary row per audit, plus
 * URL rows and hint rows tied to it by AuditId.
 */
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202605191200000002 : IMigration
	{
		public void Up(IDatabase db)
		{
			// There is one summary row per AuditId because it is the primary key, and ScoresJson
			// holds JSON as text that may not be null. IF NOT EXISTS leaves an existing table
			// untouched, even if its columns differ.
			db.Execute("CREATE TABLE IF NOT EXISTS CustomerAuditResult (\r\n" +
				"    AuditId TEXT NOT NULL PRIMARY KEY,\r\n" +
				"    TotalUrls INTEGER NOT NULL,\r\n" +
				"    InternalUrls INTEGER NOT NULL,\r\n" +
				"    ExternalUrls INTEGER NOT NULL,\r\n" +
				"    HintsCount INTEGER NOT NULL,\r\n" +
				"    CriticalHints INTEGER NOT NULL,\r\n" +
				"    HighHints INTEGER NOT NULL,\r\n" +
				"    MediumHints INTEGER NOT NULL,\r\n" +
				"    LowHints INTEGER NOT NULL,\r\n" +
				"    ScoresJson TEXT NOT NULL\r\n" +
				");");

			// URL rows are keyed by (AuditId, RowIndex), so an audit can hold many URLs but each
			// RowIndex only once. No foreign key is declared, so nothing ties AuditId to a summary
			// row.
			db.Execute("CREATE TABLE IF NOT EXISTS CustomerAuditResultUrl (\r\n" +
				"    AuditId TEXT NOT NULL,\r\n" +
				"    RowIndex INTEGER NOT NULL,\r\n" +
				"    Url TEXT NOT NULL,\r\n" +
				"    HttpStatus INTEGER NULL,\r\n" +
				"    Title TEXT NULL,\r\n" +
				"    Depth INTEGER NULL,\r\n" +
				"    CrawlStatus TEXT NULL,\r\n" +
				"    UrlType TEXT NULL,\r\n" +
				"    Indexable INTEGER NULL,\r\n" +
				"    CanonicalUrl TEXT NULL,\r\n" +
				"    MetaDescription TEXT NULL,\r\n" +
				"    RobotsDirectivesJson TEXT NULL,\r\n" +
				"    RedirectChainJson TEXT NULL,\r\n" +
				"    AdditionalColumnsJson TEXT NULL,\r\n" +
				"    PRIMARY KEY (AuditId, RowIndex)\r\n" +
				");");

			// Hint rows are keyed by (AuditId, InternalHintId), so inserting the same hint twice
			// for one audit violates the key. Only AffectedUrlsJson may be null.
			db.Execute("CREATE TABLE IF NOT EXISTS CustomerAuditResultHint (\r\n" +
				"    AuditId TEXT NOT NULL,\r\n" +
				"    InternalHintId TEXT NOT NULL,\r\n" +
				"    InternalSeverity TEXT NOT NULL,\r\n" +
				"    WarningType TEXT NOT NULL,\r\n" +
				"    Priority INTEGER NOT NULL,\r\n" +
				"    Difficulty TEXT NOT NULL,\r\n" +
				"    Category TEXT NOT NULL,\r\n" +
				"    Subcategory TEXT NOT NULL,\r\n" +
				"    Title TEXT NOT NULL,\r\n" +
				"    Description TEXT NOT NULL,\r\n" +
				"    Recommendation TEXT NOT NULL,\r\n" +
				"    AffectedCount INTEGER NOT NULL,\r\n" +
				"    LearnMoreUrl TEXT NOT NULL,\r\n" +
				"    AffectedUrlsJson TEXT NULL,\r\n" +
				"    PRIMARY KEY (AuditId, InternalHintId)\r\n" +
				");");
		}
	}
}
