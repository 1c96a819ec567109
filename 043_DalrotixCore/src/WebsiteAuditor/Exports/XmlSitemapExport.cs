/*
 * Builds the XML Sitemaps workbook for one crawl, or resends a file already generated at the
 * crawl's export path. Export runs a fixed sequence of sheet builders inside the base class's
 * Export wrapper, sends numbered progress messages out of 12, and saves last. The sitemap and
 * Search Console sheets walk nested sitemap trees depth first, placing children directly under
 * their parent, while the URL sheets page through the database 500 rows at a time. The sheets
 * built in this class put a header on row 1, start data on row 2, stop when the row number reaches
 * MaximumRowCount, and are skipped when their query returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Serilog;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports
{
	/// <summary>
	/// Responsible for generating the XML Sitemaps exports.
	/// </summary>
	public class XmlSitemapExport : HintsExporter
	{
		/// <summary>
		/// Crawl id captured at construction; it is used in log messages and passed as the
		/// WebsiteAuditCrawlId query parameter.
		/// </summary>
		private readonly long _websiteAuditCrawlId;

		/// <summary>
		/// Initializes a new instance of the <see cref="XmlSitemapExport"/> class.
		/// </summary>
		public XmlSitemapExport(ILogger logger, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(logger, websiteAuditCrawl, databaseSession)
		{
			_websiteAuditCrawlId = websiteAuditCrawl.Id;
		}

		internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
		{
			var fileSavePath = GenerateExportsRootFilePath(websiteAuditCrawl, "xml-sitemaps");
			// If the check for an earlier file throws, the error is logged and a fresh export is
			// built instead of failing.
			try
			{
				if (IsExportAlreadyGenerated(fileSavePath))
				{
					return SendFile(fileSavePath);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to check for an existing XML Sitemap export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
			}

			return Export(fileSavePath);
		}

		internal override string Export(string fileSavePath)
		{
			// The steps run in order, and the workbook is saved only after every sheet is added;
			// an exception in any step is logged and skips the remaining steps, including Save.
			Export(() =>
            {
				try
				{
					var incrementing = 1;

					SendMessage("Adding XML Sitemaps Sheet", incrementing++, 12);
					AddHintsSheet("XML Sitemaps");

					SendMessage("Adding Successful Sitemaps", incrementing++, 12);
					AddSuccessfulSitemaps();

					SendMessage("Adding Failed Sitemaps", incrementing++, 12);
					AddFailedSitemaps();

					SendMessage("Adding Google Sitemaps", incrementing++, 12);
					AddGoogleSitemaps();

					SendMessage("Adding Sitemap URLs", incrementing++, 12);
					AddUrlSheet("SitemapUrls", "FoundInSitemap = 1");

					SendMessage("Adding URLs Only in Sitemaps", incrementing++, 12);
					AddUrlSheet("UrlsOnlyFoundInSitemaps", "FoundInSitemap = 1 AND FoundInCrawl = 0");

					SendMessage("Adding URLs Not in Sitemaps", incrementing++, 12);
					AddHintUrlsSheet("NotFoundInSitemaps", "URLs Not in Sitemaps");

					SendMessage("Adding Indexable Urls", incrementing++, 12);
					AddHintUrlsSheet("IndexableUrlsOnlyFoundInSitemaps", "Indexable URLs Only in Sitemaps");

					SendMessage("Adding Non-indexable URLs", incrementing++, 12);
					AddHintUrlsSheet("NonIndexableSitemapUrls", "Non-indexable Sitemap URLs");

					SendMessage("Adding Hint Data", incrementing++, 12);
					AddHintUrlsSheets("XML Sitemaps");

					SendMessage("Saving Export", incrementing++, 12);
					Save(fileSavePath);

					// The eleven steps above used counts 1 through 11; completion is reported as
					// 12 of 12.
					SendMessage("Completed XML Sitemap Export", 12, 12);
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Failed to generate XML Sitemap export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
				}
			});
			// The path is returned whether or not the export succeeded.
			return fileSavePath;
		}

		private void AddSuccessfulSitemaps()
		{
			var xmlSitemaps = ProcessDatabaseSession.Query(new FetchSuccessfulXmlSitemapsQuery());
			if (!xmlSitemaps.HasItems())
			{
				return;
			}

			AddNewWorkSheet("XML Sitemaps");
			AddColumnHeader("URL", 1);
			AddColumnHeader("Index Sitemap", 2);
			AddColumnHeader("In robots.txt", 3);
			AddColumnHeader("In Search Console", 4);
			AddColumnHeader("Mime Type", 5);
			AddColumnHeader("Encoding", 6);
			AddColumnHeader("Zipped", 7);
			AddColumnHeader("HTML URLs", 8);
			AddColumnHeader("Broken", 9);
			AddColumnHeader("Disallowed", 10);
			AddColumnHeader("Redirected", 11);
			AddColumnHeader("Noindexed", 12);
			AddColumnHeader("Canonicalized", 13);

			AddSitemapRows(xmlSitemaps, 2);
		}

		/// <summary>
		/// Writes each sitemap, then recursively its ChildrenXmlSitemaps directly beneath it, and
		/// returns the next free row so the caller continues from there. Example: index A with
		/// children B and C, followed by D, fills row 2 with A, 3 with B, 4 with C and 5 with D.
		/// Reaching MaximumRowCount inside a child call is returned upward, and the parent's own
		/// check then stops its loop too.
		/// </summary>
		private int AddSitemapRows(List<XmlSitemap> sitemaps, int rowNumber)
		{
			if (!sitemaps.HasItems())
			{
				return rowNumber;
			}

			foreach (var sitemap in sitemaps)
			{
				AddCellValue(rowNumber, 1, sitemap.SitemapUrl);
	            AddCellValue(rowNumber, 2, sitemap.IsIndex.ToYesOrNoString());
	            AddCellValue(rowNumber, 3, sitemap.FoundInRobots.ToYesOrNoString());
	            AddCellValue(rowNumber, 4, sitemap.FoundInGoogleSearchConsole.ToYesOrNoString());
	            AddCellValue(rowNumber, 5, sitemap.MimeType);
	            AddCellValue(rowNumber, 6, sitemap.Encoding);
	            AddCellValue(rowNumber, 7, sitemap.IsZipped.ToYesOrNoString());
	            AddCellValue(rowNumber, 8, sitemap.UrlCount);
	            AddCellValue(rowNumber, 9, sitemap.Broken);
	            AddCellValue(rowNumber, 10, sitemap.Disallowed);
	            AddCellValue(rowNumber, 11, sitemap.Redirected);
	            AddCellValue(rowNumber, 12, sitemap.Noindexed);
	            AddCellValue(rowNumber, 13, sitemap.Canonicalized);

				rowNumber++;

				// This check runs before recursing, so a full sheet gets no child rows.
				if (MaximumRowCount == rowNumber)
				{
					return rowNumber;
				}
				
				rowNumber = AddSitemapRows(sitemap.ChildrenXmlSitemaps, rowNumber);

				if (MaximumRowCount == rowNumber)
				{
					return rowNumber;
				}
			}

			return rowNumber;
		}

		private void AddFailedSitemaps()
		{
			var failedXmlSitemaps = ProcessDatabaseSession.Query(new FetchNonSuccessfulXmlSitemapsQuery());
			if (!failedXmlSitemaps.HasItems())
			{
				return;
			}

			AddNewWorkSheet("Failed XML Sitemaps");
			AddColumnHeader("URL", 1);
			AddColumnHeader("Status Code", 2);
			AddColumnHeader("Error", 3);

			// Failed sitemaps are written flat, one row each, with no recursion into children.
			var rowNumber = 2;
			foreach (var sitemap in failedXmlSitemaps)
			{
				AddCellValue(rowNumber, 1, sitemap.SitemapUrl);
				AddCellValue(rowNumber, 2, sitemap.StatusCode);
				AddCellValue(rowNumber, 3, sitemap.Error);
				
				rowNumber++;

				if (MaximumRowCount == rowNumber)
				{
					return;
				}
			}
		}

		void AddGoogleSitemaps()
		{
			var googleSearchConsoleSitemaps = ProcessDatabaseSession.Query(new FetchGoogleSearchConsoleSitemapsQuery());
			if (!googleSearchConsoleSitemaps.HasItems())
			{
				return;
			}

			AddNewWorkSheet("Google Search Console Sitemap");
			AddColumnHeader("URL", 1);
			AddColumnHeader("Index Sitemap", 2);
			AddColumnHeader("Last Submitted", 3);
			AddColumnHeader("Last Downloaded", 4);
			AddColumnHeader("Warnings", 5);
			AddColumnHeader("Errors", 6);
			AddColumnHeader("HTML Submitted", 7);
			AddColumnHeader("HTML Indexed", 8);
			AddColumnHeader("Indexation Ratio", 9);

			AddGoogleSitemapRows(googleSearchConsoleSitemaps, 2);
		}
		
		/// <summary>
		/// Uses the same depth-first layout as AddSitemapRows; parentGoogleSearchConsoleSitemap is
		/// set on recursive calls, so child rows show the parent's LastSubmitted date instead of
		/// their own.
		/// </summary>
		int AddGoogleSitemapRows(List<GoogleSearchConsoleSitemap> sitemaps, int rowNumber, GoogleSearchConsoleSitemap parentGoogleSearchConsoleSitemap = null)
		{
			if (!sitemaps.HasItems())
			{
				return rowNumber;
			}

			foreach (var sitemap in sitemaps)
			{
				AddCellValue(rowNumber, 1, sitemap.Path);
                AddCellValue(rowNumber, 2, sitemap.IsSitemapsIndex.ToYesOrNoString());
				
				if (parentGoogleSearchConsoleSitemap != null)
				{
					AddCellValue(rowNumber, 3, parentGoogleSearchConsoleSitemap.LastSubmitted);
				}
				else
				{
					// Year 1 is the DateTime default, meaning no date was set, so the cell is left
					// empty.
					if (sitemap.LastSubmitted.Year == 1)
					{
						AddCellValue(rowNumber, 3, null);
					}
					else
					{
						AddCellValue(rowNumber, 3, sitemap.LastSubmitted);
					}
				}
				
				if (sitemap.LastDownloaded.Year == 1)
				{
					AddCellValue(rowNumber, 4, null);
				}
				else
				{
					AddCellValue(rowNumber, 4, sitemap.LastDownloaded);
				}

                AddCellValue(rowNumber, 5, sitemap.Warnings);
                AddCellValue(rowNumber, 6, sitemap.Errors);

                // Only content entries whose Type is exactly web (ordinal, case-sensitive) count
                // toward the HTML totals.
                var htmlSubmitted = sitemap.Contents.Where(s => string.Equals(s.Type, "web", StringComparison.Ordinal)).Sum(s => s.Submitted);
                AddCellValue(rowNumber, 7, htmlSubmitted);

                var htmlIndexed = sitemap.Contents.Where(s => string.Equals(s.Type, "web", StringComparison.Ordinal)).Sum(s => s.Indexed);
                AddCellValue(rowNumber, 8, htmlIndexed);

                // This is the ratio of indexed to submitted HTML URLs; for example, 80 of 100
                // gives 0.8, and zero submitted gives 0 instead of dividing by zero.
                var indexationRatio = htmlSubmitted == 0 ? 0M : (decimal)htmlIndexed / htmlSubmitted;
                AddCellValue(rowNumber, 9, indexationRatio);

				rowNumber++;

				if (MaximumRowCount == rowNumber)
				{
					return rowNumber;
				}

				rowNumber = AddGoogleSitemapRows(sitemap.Sitemaps, rowNumber, sitemap);

				if (MaximumRowCount == rowNumber)
				{
					return rowNumber;
				}
			}

			return rowNumber;
		}

		/// <summary>
		/// where is a SQL condition over the u, xsu and xs aliases used by GetUrlCount and GetUrls.
		/// A count is taken first so that no sheet is added when nothing matches. Rows then arrive
		/// in pages of 500 until a page is empty or the row limit is reached.
		/// </summary>
		private void AddUrlSheet(string name, string where)
		{
			var urlCount = GetUrlCount(where);
			if (urlCount == 0)
			{
				return;
			}

			AddNewWorkSheet(name);
			AddColumnHeader("URL", 1);
			AddColumnHeader("Sitemap URL", 2);

			var rowNumber = 2;
			
			for (var pageNumber = 1; ; pageNumber++)
			{
				var urls = GetUrls(where, pageNumber);
				if (urls.HasItems() == false)
				{
					break;
				}

				foreach (var url in urls)
				{
					AddCellValue(rowNumber, 1, url.Url);
					AddCellValue(rowNumber, 2, url.SitemapUrl);

					rowNumber++;

					// This break only leaves the inner loop; the same check below ends the paging
					// loop.
					if (MaximumRowCount == rowNumber)
					{
						break;
					}
				}

				if (MaximumRowCount == rowNumber)
				{
					break;
				}
			}
		}
		
		private int GetUrlCount(string where)
		{
			return ProcessDatabaseSession.Query<int>((connection, transaction) =>
			{
				// The query returns a single count row; FirstOrDefault yields 0 if none comes
				// back.
				return connection.Query<int>($@"SELECT DISTINCT COUNT(xsu.Id)
                                                      FROM UrlResource u
                                                      JOIN XmlSitemapUrl xsu ON xsu.UrlHash = u.UrlHash
                                                      JOIN XmlSitemap xs ON xs.SitemapUrlHash = xsu.SitemapUrlHash
                                                      WHERE {where}", new { WebsiteAuditCrawlId = _websiteAuditCrawlId }).FirstOrDefault();
			});
		}

		private List<SitemapUrlData> GetUrls(string where, int pageNumber)
		{
			// Page 1 has no OFFSET, and page n skips (n - 1) × 500 rows, so page 3 uses OFFSET
			// 1000. Paging relies on ORDER BY u.Url giving the same order on each call.
			var offset = string.Empty;
			if (pageNumber > 1)
			{
				var offsetValue = (pageNumber - 1) * 500;
				offset = $"OFFSET {offsetValue}";
			}

			var sql = $@"SELECT DISTINCT xsu.Id, u.Url, xs.SitemapUrl as SitemapUrl
                                                      FROM UrlResource u
                                                      JOIN XmlSitemapUrl xsu ON xsu.UrlHash = u.UrlHash
                                                      JOIN XmlSitemap xs ON xs.SitemapUrlHash = xsu.SitemapUrlHash
                                                      WHERE {where}
                                                      ORDER BY u.Url
                                                      LIMIT 500 {offset}";
			
			return ProcessDatabaseSession.Query<List<SitemapUrlData>>((connection, transaction) =>
			{
				return connection.Query<SitemapUrlData>(sql, new { WebsiteAuditCrawlId = _websiteAuditCrawlId }).AsList();
			});
		}

		/// <summary>
		/// Row shape for the URL sheets; SitemapUrl may be null.
		/// </summary>
		private class SitemapUrlData
		{
			public string Url { get; set; } = null!;
			public string? SitemapUrl { get; set; }
		}
	}
}
