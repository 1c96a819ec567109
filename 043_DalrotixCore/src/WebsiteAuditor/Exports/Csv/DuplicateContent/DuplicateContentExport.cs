/*
 * Writes a CSV of the pages in a crawl whose content duplicates other pages. ExportToString and
 * ExportToStream both pass WriteData to the base writers. Export returns null and writes nothing.
 * WriteData reports progress and calls AddUrlData, which checks a count query, writes a header
 * row, then reads duplicate groups page by page until a page comes back empty. The Hreflang
 * columns appear only when the crawl settings enable international analysis.
 */
using System.IO;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv.DuplicateContent
{
	internal class DuplicateContentExport : CsvExportBase, ICustomHintExporter
	{
		public DuplicateContentExport(Hint hint, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) 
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
				SendMessage("Building Duplicate Content Export");
				AddUrlData(writer);
			}
			catch { throw; }
		}

		private void AddUrlData(TextWriter writer)
		{
			// A zero count gives output that holds only a message cell, with no header row.
			var count = DatabaseSession
				.Query(new FetchDuplicateContentCountQuery(WebsiteAuditCrawl.Id));

			if (count == 0)
			{
				WriteString(writer, "No duplicate URLs available");
				return; // early exit
			}

			WriteString(writer, "URL");

			// The header, data and padding cells all test the same DoInternationalAnalysis flag,
			// which keeps the column counts aligned; changing one branch without the others shifts
			// every later column.
			if (WebsiteAuditCrawl.Settings.DoInternationalAnalysis)
			{
				WriteString(writer, "URL Hreflang");
			}

			WriteString(writer, "No. Duplicates");
			WriteString(writer, "Duplicate URL");

			if (WebsiteAuditCrawl.Settings.DoInternationalAnalysis)
			{
				WriteString(writer, "Duplicate URL Hreflang");
			}
			WriteString(writer, "Paginated");
			StartNewRow(writer);

			// Pages are numbered from 1 and read PageSize rows at a time, until a page comes back
			// null or empty.
			var pageIndex = 1;
			while (true)
			{
				var urls = DatabaseSession
					.Query(new FetchDuplicateContentQuery(WebsiteAuditCrawl.Id, pageIndex, PageSize));

				if (urls == null || urls.Count == 0) break;

				foreach (var url in urls)
				{
					WriteString(writer, url.Url);

					if (WebsiteAuditCrawl.Settings.DoInternationalAnalysis)
					{
						WriteString(writer, url.Hreflang);
					}

					// The stored count is reduced by one before it is written, so a group with a
					// NumberOfDuplicates of 3 shows 2.
					WriteInt(writer, url.NumberOfDuplicates - 1);

					for (int i = 0; i < url.DuplicateUrls.Count; i++)
					{
						var duplicateUrl = url.DuplicateUrls[i];

						// The first duplicate shares its row with the source URL. Each further
						// duplicate starts its own row with blank cells under URL, No. Duplicates
						// and, with international analysis, URL Hreflang. So for three duplicates
						// the source cells appear once, and the next two rows begin with blanks.
						if (i > 0)
						{
							WriteString(writer, string.Empty);

							if (WebsiteAuditCrawl.Settings.DoInternationalAnalysis)
							{
								WriteString(writer, string.Empty);
							}

							WriteString(writer, string.Empty);
						}

						WriteString(writer, duplicateUrl.Url);

						if (WebsiteAuditCrawl.Settings.DoInternationalAnalysis)
						{
							WriteString(writer, duplicateUrl.Hreflang);
						}

						// A duplicate counts as paginated if either its canonical or its HTML
						// element marks pagination.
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
