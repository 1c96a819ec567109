/*
 * Builds an Excel workbook describing one crawled URL, identified by `_id`, from data fetched
 * through the database session. `Export` loads the `UrlResource` and then adds sheets in a fixed
 * order: URL details, hints, resources when resource analysis is enabled, and five link and
 * anchor-text sheets when link analysis is enabled. It then saves the workbook. Each sheet method
 * catches and logs its own exceptions, so one failing sheet does not stop the ones after it. The
 * outer catch covers loading the URL and saving. Every sheet stops filling rows once its row
 * counter reaches `MaximumRowCount`.
 */
using ClosedXML.Excel;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Query;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports;

public class UrlExporter : ExcelExporterBaseClosedXml
{
	/// <summary>
	/// Identifier of the URL being exported; it keys the URL and hints queries and appears in the
	/// temp file name and in every log entry.
	/// </summary>
	private readonly long _id;

	/// <summary>
	/// Crawl whose settings decide which optional sheets are produced; it is passed into the link
	/// and anchor-text queries.
	/// </summary>
	private readonly WebsiteAuditCrawl _websiteAuditCrawl;

	private readonly IProcessDatabaseSession _databaseSession;

	public UrlExporter(ILogger logger, long id, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
		: base(logger)
	{
		_id = id;
		_websiteAuditCrawl = websiteAuditCrawl;
		_databaseSession = databaseSession;
	}

	/// <summary>
	/// The crawl argument is ignored; the crawl supplied to the constructor is used instead.
	/// </summary>
	internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
	{
		return Generate();
	}

	public string Generate()
	{
		// The temp path is derived from the crawl plus a "url_{id}" suffix, so each URL gets its
		// own file name.
		string fileSavePath = GenerateTempFilePath(_websiteAuditCrawl, $"url_{_id}");
		return Export(fileSavePath);
	}

	internal override string Export(string fileSavePath)
	{
		// All sheet building runs inside the delegate handed to the base `Export`. Exceptions are
		// logged there and not rethrown, so the path returned below does not depend on whether the
		// workbook was saved.
		base.Export(delegate
		{
			try
			{
				UrlResource url = _databaseSession.Query(new GetUrlResourceQuery(_id));
				int num = 1;
				// 11 is the total progress count: URL data and hints take 2 steps, resources takes
				// 1, the link sheets take 5, and the final two steps are fixed at 10 and 11.
				int num2 = 11;
				SendMessage("Adding URL Data Sheet", num++, num2);
				AddUrlData(url);
				SendMessage("Adding Hints Sheet", num++, num2);
				AddHints();
				if (_websiteAuditCrawl.Settings.DoResourceAnalysis)
				{
					SendMessage("Adding Resources Sheet", num++, num2);
					AddResources(url);
				}
				if (_websiteAuditCrawl.Settings.DoLinkAnalysis)
				{
					SendMessage("Adding Incoming Links Sheet", num++, num2);
					AddIncomingLinks(url);
					SendMessage("Adding Outgoing Internal Links Sheet", num++, num2);
					AddInternalOutgoingLinks(url);
					SendMessage("Adding Incoming Anchor Text Sheet", num++, num2);
					AddIncomingAnchorText(url);
					SendMessage("Adding Outgoing Anchor Text Sheet", num++, num2);
					AddOutgoingAnchorText(url);
					SendMessage("Adding Outgoing External Links Sheet", num++, num2);
					AddExternalOutgoingLinks(url);
				}
				// This step is pinned to 10 of 11 whatever optional sheets ran. With both analyses
				// disabled, progress reports 1, 2, 10, 11.
				SendMessage("Adding Hints Sheet", num2 - 1, num2);
				Save(fileSavePath);
				SendMessage("Completed URL Details Export", num2, num2);
			}
			catch (Exception exception)
			{
				Logger.Error(exception, "Failed to generate URL details export {UrlId} {WebsiteAuditCrawlId}", _id, _websiteAuditCrawl.Id);
			}
		});
		return fileSavePath;
	}

	private void AddHints()
	{
		try
		{
			// The hints query receives the crawl and the session itself along with the URL id.
			SectionHintsResponse sectionHintsResponse = _databaseSession.Query(new UrlHintsQuery(_id, _websiteAuditCrawl, _databaseSession));
			AddNewWorkSheet("URL Hints");
			// No header row; rows are shared across sections. For example, a section with 2 hints
			// fills rows 1 to 3, and the next section header lands on row 4.
			int num = 1;
			foreach (SectionHint sectionHint in sectionHintsResponse.SectionHints)
			{
				AddColumnHeader(sectionHint.Name, num, 1);
				num++;
				foreach (Hint hint in sectionHint.Hints)
				{
					// Hint titles are HTML-decoded so entities appear as plain characters in the
					// cell.
					AddCellValue(num, 1, HttpUtility.HtmlDecode(hint.Title));
					num++;
					// Both the inner and the outer loop must break, otherwise the next section
					// header would be written past the row limit.
					if (num == ExcelExporterBaseClosedXml.MaximumRowCount)
					{
						break;
					}
				}
				if (num == ExcelExporterBaseClosedXml.MaximumRowCount)
				{
					break;
				}
			}
			SetColWidth(1, 156.0);
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Failed to add hints sheet to URL details export {UrlId} {WebsiteAuditCrawlId}", _id, _websiteAuditCrawl.Id);
		}
	}

	private void AddResources(UrlResource url)
	{
		try
		{
			List<FetchResourcesForUrlQuery.Resource> list = _databaseSession.Query(new FetchResourcesForUrlQuery(url.UrlHash));
			// With no resources the method returns before creating a worksheet, so no empty sheet
			// is added.
			if (!list.HasItems())
			{
				return;
			}
			AddNewWorkSheet("URL Resources");
			AddColumnHeader("URL", 1);
			AddColumnHeader("HTTP Status", 2);
			AddColumnHeader("Content Type", 3);
			AddColumnHeader("Mime-Type", 4);
			// Data starts at row 2, under the header row.
			int num = 2;
			foreach (FetchResourcesForUrlQuery.Resource item in list)
			{
				AddCellValue(num, 1, item.Url);
				AddCellValue(num, 2, item.HttpStatusDescription);
				AddCellValue(num, 3, item.ContentType);
				AddCellValue(num, 4, item.HttpContentType);
				num++;
				if (num == ExcelExporterBaseClosedXml.MaximumRowCount)
				{
					break;
				}
			}
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Failed to add resources sheet to URL details export {UrlId} {WebsiteAuditCrawlId}", _id, _websiteAuditCrawl.Id);
		}
	}

	private void AddIncomingLinks(UrlResource url)
	{
		try
		{
			// A one-item probe (page 1, size 1) decides whether the sheet is worth creating at all
			// before any real paging begins.
			List<IncomingLink> list = _databaseSession.Query(new FetchIncomingLinksQuery(_websiteAuditCrawl, url.UrlHash, 1, 1));
			if (!list.HasItems())
			{
				return;
			}
			AddNewWorkSheet("Incoming Links");
			AddColumnHeader("URL", 1);
			AddColumnHeader("Linking URLs", 2);
			AddColumnHeader("UR", 3);
			AddColumnHeader("Text", 4);
			AddColumnHeader("Rel Nofollow", 5);
			AddColumnHeader("Robots Nofollow", 6);
			AddColumnHeader("Image", 7);
			AddColumnHeader("Location", 8);
			int num = 2;
			int num2 = 1;
			// Pages of 100 are fetched starting at page 1. The loop ends on the first empty page
			// or when the row limit is reached inside a page.
			while (true)
			{
				list = _databaseSession.Query(new FetchIncomingLinksQuery(_websiteAuditCrawl, url.UrlHash, num2, 100));
				if (!list.HasItems())
				{
					break;
				}
				// The page number advances only after a non-empty page has been read.
				num2++;
				foreach (IncomingLink item in list)
				{
					AddCellValue(num, 1, item.Href);
					AddCellValue(num, 2, item.LinkingUrls);
					AddCellValue(num, 3, item.UrlRank);
					AddCellValue(num, 4, item.AnchorText?.Trim());
					AddCellValue(num, 5, item.IsRelNofollow.ToYesOrNoString());
					AddCellValue(num, 6, item.IsRobotsNofollow.ToYesOrNoString());
					AddCellValue(num, 7, item.IsImage.ToYesOrNoString());
					// The location enum name is split at capital letters into separate words for
					// display.
					AddCellValue(num, 8, item.Location.ToString().SplitCamelCase());
					num++;
					if (num == ExcelExporterBaseClosedXml.MaximumRowCount)
					{
						break;
					}
				}
				if (num == ExcelExporterBaseClosedXml.MaximumRowCount)
				{
					break;
				}
			}
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Failed to add incoming links sheet to URL details export {UrlId} {WebsiteAuditCrawlId}", _id, _websiteAuditCrawl.Id);
		}
		// The early return above skips this width call; it runs after the sheet is filled or after
		// a logged exception.
		SetColWidth(2, 23.0);
	}

	private void AddInternalOutgoingLinks(UrlResource url)
	{
		try
		{
			// The boolean argument selects internal (false) or external (true) outgoing links; the
			// probe and paging scheme match the incoming links sheet.
			List<OutgoingLink> list = _databaseSession.Query(new FetchOutgoingLinksQuery(_websiteAuditCrawl, url.UrlHash, false, 1, 1));
			if (!list.HasItems())
			{
				return;
			}
			AddNewWorkSheet("Internal Outgoing Links");
			AddColumnHeader("URL", 1);
			AddColumnHeader("Text", 2);
			AddColumnHeader("Rel Nofollow", 3);
			AddColumnHeader("Robots Nofollow", 4);
			AddColumnHeader("Image", 5);
			// This sheet shows the location name in words, while the external sheet only reports
			// whether the link sits in the content area.
			AddColumnHeader("location", 6);
			int num = 2;
			int num2 = 1;
			while (true)
			{
				list = _databaseSession.Query(new FetchOutgoingLinksQuery(_websiteAuditCrawl, url.UrlHash, false, num2, 100));
				if (!list.HasItems())
				{
					break;
				}
				num2++;
				foreach (OutgoingLink item in list)
				{
					AddCellValue(num, 1, item.Href);
					AddCellValue(num, 2, item.AnchorText?.Trim());
					AddCellValue(num, 3, item.IsRelNofollow.ToYesOrNoString());
					AddCellValue(num, 4, item.IsRobotsNofollow.ToYesOrNoString());
					AddCellValue(num, 5, item.IsImage.ToYesOrNoString());
					AddCellValue(num, 6, item.Location.ToString().SplitCamelCase());
					num++;
					if (num == ExcelExporterBaseClosedXml.MaximumRowCount)
					{
						break;
					}
				}
				if (num == ExcelExporterBaseClosedXml.MaximumRowCount)
				{
					break;
				}
			}
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Failed to add internal outgoing links sheet to URL details export {UrlId} {WebsiteAuditCrawlId}", _id, _websiteAuditCrawl.Id);
		}
		SetColWidth(2, 23.0);
	}

	private void AddExternalOutgoingLinks(UrlResource url)
	{
		try
		{
			// Same probe and paging as the internal sheet, but with the boolean set to true.
			List<OutgoingLink> list = _databaseSession.Query(new FetchOutgoingLinksQuery(_websiteAuditCrawl, url.UrlHash, true, 1, 1));
			if (!list.HasItems())
			{
				return;
			}
			AddNewWorkSheet("External Outgoing Links");
			AddColumnHeader("URL", 1);
			AddColumnHeader("Text", 2);
			AddColumnHeader("Rel Nofollow", 3);
			AddColumnHeader("Robots Nofollow", 4);
			AddColumnHeader("Image", 5);
			AddColumnHeader("Content Area", 6);
			int num = 2;
			int num2 = 1;
			while (true)
			{
				list = _databaseSession.Query(new FetchOutgoingLinksQuery(_websiteAuditCrawl, url.UrlHash, true, num2, 100));
				if (!list.HasItems())
				{
					break;
				}
				num2++;
				foreach (OutgoingLink item in list)
				{
					AddCellValue(num, 1, item.Href);
					AddCellValue(num, 2, item.AnchorText?.Trim());
					AddCellValue(num, 3, item.IsRelNofollow.ToYesOrNoString());
					AddCellValue(num, 4, item.IsRobotsNofollow.ToYesOrNoString());
					AddCellValue(num, 5, item.IsImage.ToYesOrNoString());
					// Yes only when the link's location is Content; every other location gives No.
					AddCellValue(num, 6, (item.Location == LinkLocation.Content).ToYesOrNoString());
					num++;
					if (num == ExcelExporterBaseClosedXml.MaximumRowCount)
					{
						break;
					}
				}
				if (num == ExcelExporterBaseClosedXml.MaximumRowCount)
				{
					break;
				}
			}
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Failed to add external outgoing links sheet to URL details export {UrlId} {WebsiteAuditCrawlId}", _id, _websiteAuditCrawl.Id);
		}
		SetColWidth(2, 23.0);
	}

	private void AddIncomingAnchorText(UrlResource url)
	{
		try
		{
			// Anchor text arrives in a single query rather than in pages, and only the row limit
			// caps it.
			IEnumerable<NameAndCountItem> enumerable = _databaseSession.Query(new FetchIncomingAnchorTextQuery(_websiteAuditCrawl, url.UrlHash));
			if (!enumerable.HasItems())
			{
				return;
			}
			AddNewWorkSheet("Incoming Anchor Text");
			AddColumnHeader("Count", 1);
			AddColumnHeader("Text", 2);
			int num = 2;
			foreach (NameAndCountItem item in enumerable)
			{
				// Column 1 holds the count and column 2 holds the anchor text, matching the
				// headers above.
				AddCellValue(num, 1, item.Count);
				AddCellValue(num, 2, item.Name);
				num++;
				if (num == ExcelExporterBaseClosedXml.MaximumRowCount)
				{
					break;
				}
			}
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Failed to add incoming anchor text sheet to URL details export {UrlId} {WebsiteAuditCrawlId}", _id, _websiteAuditCrawl.Id);
		}
		SetColWidth(2, 45.0);
	}

	private void AddOutgoingAnchorText(UrlResource url)
	{
		try
		{
			// Mirrors the incoming anchor text sheet, but using the outgoing query.
			IEnumerable<NameAndCountItem> enumerable = _databaseSession.Query(new FetchOutgoingAnchorTextQuery(_websiteAuditCrawl, url.UrlHash));
			if (!enumerable.HasItems())
			{
				return;
			}
			AddNewWorkSheet("Outgoing Anchor Text");
			AddColumnHeader("Count", 1);
			AddColumnHeader("Text", 2);
			int num = 2;
			foreach (NameAndCountItem item in enumerable)
			{
				AddCellValue(num, 1, item.Count);
				AddCellValue(num, 2, item.Name);
				num++;
				if (num == ExcelExporterBaseClosedXml.MaximumRowCount)
				{
					break;
				}
			}
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Failed to add outgoing anchor text sheet to URL details export {UrlId} {WebsiteAuditCrawlId}", _id, _websiteAuditCrawl.Id);
		}
		SetColWidth(2, 45.0);
	}

	private void AddUrlData(UrlResource url)
	{
		try
		{
			// The crawl decides which `UrlResource` properties are exported, and their order sets
			// the row order.
			List<System.Reflection.PropertyInfo> list = DataBuilder.ExportProperties<UrlResource>(_websiteAuditCrawl);
			AddNewWorkSheet("URL Details");
			// Two-column layout with no header row: row 1 holds the first property's display name
			// and value.
			int num = 1;
			// The URL is turned into a name-to-value dictionary so each exported property's value
			// can be looked up by its property name.
			IDictionary<string, object> dictionary = (IDictionary<string, object>)DynamicConverter.Convert(url, false);
			foreach (System.Reflection.PropertyInfo item in list)
			{
				object[] customAttributes = item.GetCustomAttributes(inherit: true);
				ReportColumnAttribute reportColumnAttribute = null;
				object[] array = customAttributes;
				foreach (object obj in array)
				{
					if (obj is ReportColumnAttribute)
					{
						reportColumnAttribute = (ReportColumnAttribute)obj;
						break;
					}
				}
				// Listing stops entirely at the first property without a `ReportColumnAttribute`;
				// any properties after it are not written.
				if (reportColumnAttribute == null)
				{
					break;
				}
				AddCellValue(num, 1, reportColumnAttribute.DisplayName);
				object obj2 = null;
				try
				{
					// A missing key throws; the empty catch leaves the value null, so the cell
					// shows "Not Set", the same as for a null value.
					obj2 = dictionary[item.Name];
				}
				catch
				{
				}
				AddCellValue(num, 2, obj2 ?? "Not Set");
				num++;
				if (num == ExcelExporterBaseClosedXml.MaximumRowCount)
				{
					break;
				}
			}
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Failed to add URL data sheet to URL details export {UrlId} {WebsiteAuditCrawlId}", _id, _websiteAuditCrawl.Id);
		}
		// Narrow label column and a wider value column for the details sheet.
		SetColWidth(1, 16.0);
		SetColWidth(2, 39.0);
	}
}
