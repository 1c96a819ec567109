/*
 * Writes a CSV of pages that share their H1 heading with other pages in the crawl. It follows the
 * same flow as the duplicate content export: a count check, a fixed five-column header, then
 * queries by page number starting at 1 until an empty page. Export returns null, so output comes
 * only through ExportToString or ExportToStream, which both run WriteData.
 */
using System.IO;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv.DuplicateContent
{
	internal class DuplicateHeaderOnesExport : CsvExportBase, ICustomHintExporter
	{
		public DuplicateHeaderOnesExport(Hint hint, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
			: base(websiteAuditCrawl, databaseSession)
		{
		}

		public override string Export()
		{
			return null;
		}

		public override string ExportToString()
		{
			return WriteToString(WriteData);
		}

		public override StreamReader ExportToStream()
		{
			return WriteToStream(WriteData);
		}

		public void WriteData(TextWriter writer)
		{
			try
			{
				IncrementStep();
				SendMessage("Building Duplicate H1 Export");
				AddUrlData(writer);
			}
			catch { throw; }
		}

		private void AddUrlData(TextWriter writer)
		{
			var count = DatabaseSession
				.Query(new FetchDuplicateHeaderOneCountQuery(WebsiteAuditCrawl.Id));

			// With no duplicates, the output is a single message cell and no header row.
			if (count == 0)
			{
				WriteString(writer, "No duplicate URLs available");
				return; // early exit
			}

			WriteString(writer, "URL");
			WriteString(writer, "H1");
			WriteString(writer, "No. Duplicates");
			WriteString(writer, "Duplicate URL");
			WriteString(writer, "Paginated");
			StartNewRow(writer);

			var pageIndex = 1;
			while (true)
			{
				var urls = DatabaseSession
					.Query(new FetchDuplicateHeaderOneQuery(WebsiteAuditCrawl.Id, pageIndex, PageSize));

				// Unlike the duplicate content export, a null page is not checked here; any
				// exception is passed on by WriteData.
				if (urls.Count == 0) break;

				foreach (var url in urls)
				{
					WriteString(writer, url.Url);
					WriteString(writer, url.Header1);
					// The written value is the stored count minus one, so a NumberOfDuplicates of
					// 4 gives 3.
					WriteInt(writer, url.NumberOfDuplicates - 1);

					for (int i = 0; i < url.DuplicateUrls.Count; i++)
					{
						var duplicateUrl = url.DuplicateUrls[i];

						// Rows after the first duplicate leave URL, H1 and No. Duplicates blank,
						// so the group's source values appear only on its first row. The three
						// blanks must match the three leading header columns.
						if (i > 0)
						{
							WriteString(writer, string.Empty);
							WriteString(writer, string.Empty);
							WriteString(writer, string.Empty);
						}

						WriteString(writer, duplicateUrl.Url);

						// Yes when either the canonical or the HTML element marks pagination.
						var containPagination = duplicateUrl.ContainPaginationsCanonical ||
						                        duplicateUrl.ContainPaginationsHtmlElement
							? "Yes"
							: "No";
						WriteString(writer, containPagination);

						StartNewRow(writer);
					}
				}

				pageIndex++;
			}
		}
	}
}
