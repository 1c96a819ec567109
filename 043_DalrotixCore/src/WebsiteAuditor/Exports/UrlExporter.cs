/*
 * Builds an Excel workbook describing one crawled URL: a details sheet, a hints sheet and,
 * depending on the crawl settings, sheets for resources, incoming and outgoing links and anchor
 * text. Generate makes a temp file path and calls Export, which runs the steps through
 * base.Export, sends a progress message before each one and saves the workbook to that path. Each
 * Add method writes to the worksheet it has just created, so the order of calls sets the order of
 * the sheets. Each Add method catches and logs its own errors, so one failing sheet does not stop
 * the others. Every sheet stops adding rows at MaximumRowCount.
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
	/// Id of the URL being exported; passed to GetUrlResourceQuery and UrlHintsQuery, appended to
	/// the file name and written to every error log.
	/// </summary>
	private readonly long _id;

	/// <summary>
	/// Crawl supplied at construction; its Settings decide which optional sheets are built, and it
	/// is passed to the link and hint queries.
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
	/// The crawl argument is ignored; the export always uses the crawl given to the constructor.
	/// </summary>
	internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
	{
		return Generate();
	}

	public string Generate()
	{
		// The id is part of the file name, so exports of different URLs in the same crawl get
		// different paths.
		string fileSavePath = GenerateTempFilePath(_websiteAuditCrawl, $"url_{_id}");
		return Export(fileSavePath);
	}

	internal override string Export(string fileSavePath)
	{
		// Any exception escaping the steps is logged here rather than thrown. The path is returned
		// either way, so callers cannot tell from the return value whether saving succeeded.
		base.Export(delegate
		{
			try
			{
				// The URL record is loaded once and shared by every sheet that needs its UrlHash.
				UrlResource url = _databaseSession.Query(new GetUrlResourceQuery(_id));
				int step = 1;
				int stepCount = 11;
				SendMessage("Adding URL Data Sheet", step++, stepCount);
				AddUrlData(url);
				SendMessage("Adding Hints Sheet", step++, stepCount);
				AddHints();
				if (_websiteAuditCrawl.Settings.DoResourceAnalysis)
				{
					SendMessage("Adding Resources Sheet", step++, stepCount);
					AddResources(url);
				}
				if (_websiteAuditCrawl.Settings.DoLinkAnalysis)
				{
					SendMessage("Adding Incoming Links Sheet", step++, stepCount);
					AddIncomingLinks(url);
					SendMessage("Adding Outgoing Internal Links Sheet", step++, stepCount);
					AddInternalOutgoingLinks(url);
					SendMessage("Adding Incoming Anchor Text Sheet", step++, stepCount);
					AddIncomingAnchorText(url);
					SendMessage("Adding Outgoing Anchor Text Sheet", step++, stepCount);
					AddOutgoingAnchorText(url);
					SendMessage("Adding Outgoing External Links Sheet", step++, stepCount);
					AddExternalOutgoingLinks(url);
				}
				// Reuses the "Adding Hints Sheet" label as the last step before saving, at stepCount -
				// 1 (10 of 11), so progress reaches the same point whether or not the optional
				// sheets were added. With both settings off only steps 1 and 2 are reported before
				// jumping to 10.
				SendMessage("Adding Hints Sheet", stepCount - 1, stepCount);
				Save(fileSavePath);
				SendMessage("Completed URL Details Export", stepCount, stepCount);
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
			// Hints arrive grouped in sections; each section becomes a header row followed by one
			// row per hint title, all in column 1.
			SectionHintsResponse sectionHintsResponse = _databaseSession.Query(new UrlHintsQuery(_id, _websiteAuditCrawl, _databaseSession));
			AddNewWorkSheet("URL Hints");
			int row = 1;
			foreach (SectionHint sectionHint in sectionHintsResponse.SectionHints)
			{
				AddColumnHeader(sectionHint.Name, row, 1);
				row++;
				foreach (Hint hint in sectionHint.Hints)
				{
					// HtmlDecode turns entities such as &amp; back into plain characters, so the
					// cell shows readable text.
					AddCellValue(row, 1, HttpUtility.HtmlDecode(hint.Title));
					row++;
					// The row is compared after each increment, so the last row written is
					// MaximumRowCount - 1.
					if (row == ExcelExporterBaseClosedXml.MaximumRowCount)
					{
						break;
					}
				}
				// Repeats the cap check to leave the section loop as well, since the inner break
				// only exits the hint loop.
				if (row == ExcelExporterBaseClosedXml.MaximumRowCount)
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
			// No resources means no sheet at all, not an empty one with headers.
			if (!list.HasItems())
			{
				return;
			}
			AddNewWorkSheet("URL Resources");
			AddColumnHeader("URL", 1);
			AddColumnHeader("HTTP Status", 2);
			AddColumnHeader("Content Type", 3);
			AddColumnHeader("Mime-Type", 4);
			// Row 1 holds the headers, so data starts at row 2.
			int row = 2;
			foreach (FetchResourcesForUrlQuery.Resource item in list)
			{
				AddCellValue(row, 1, item.Url);
				AddCellValue(row, 2, item.HttpStatusDescription);
				AddCellValue(row, 3, item.ContentType);
				AddCellValue(row, 4, item.HttpContentType);
				row++;
				if (row == ExcelExporterBaseClosedXml.MaximumRowCount)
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
			// A one-row page is fetched only to decide whether the sheet should exist; the rows
			// themselves come from the paging loop below.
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
			int row = 2;
			int page = 1;
			// Fetches pages of 100 starting at page 1 until a page comes back empty or the row cap
			// is hit. Example: 250 links give pages of 100, 100 and 50, then an empty fourth page
			// ends the loop.
			while (true)
			{
				list = _databaseSession.Query(new FetchIncomingLinksQuery(_websiteAuditCrawl, url.UrlHash, page, 100));
				if (!list.HasItems())
				{
					break;
				}
				page++;
				foreach (IncomingLink item in list)
				{
					AddCellValue(row, 1, item.Href);
					AddCellValue(row, 2, item.LinkingUrls);
					AddCellValue(row, 3, item.UrlRank);
					// AnchorText may be null; the null-conditional keeps it null instead of
					// throwing.
					AddCellValue(row, 4, item.AnchorText?.Trim());
					AddCellValue(row, 5, item.IsRelNofollow.ToYesOrNoString());
					AddCellValue(row, 6, item.IsRobotsNofollow.ToYesOrNoString());
					AddCellValue(row, 7, item.IsImage.ToYesOrNoString());
					// The Location enum name is written through SplitCamelCase rather than as its
					// raw value.
					AddCellValue(row, 8, item.Location.ToString().SplitCamelCase());
					row++;
					if (row == ExcelExporterBaseClosedXml.MaximumRowCount)
					{
						break;
					}
				}
				// The inner break only leaves the foreach; this check also stops the paging loop
				// so no further pages are queried.
				if (row == ExcelExporterBaseClosedXml.MaximumRowCount)
				{
					break;
				}
			}
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Failed to add incoming links sheet to URL details export {UrlId} {WebsiteAuditCrawlId}", _id, _websiteAuditCrawl.Id);
		}
		SetColWidth(2, 23.0);
	}

	private void AddInternalOutgoingLinks(UrlResource url)
	{
		try
		{
			// The boolean false selects internal links; AddExternalOutgoingLinks passes true to
			// the same query.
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
			AddColumnHeader("location", 6);
			int row = 2;
			int page = 1;
			while (true)
			{
				// Same paging scheme as the incoming links: pages of 100 until an empty page or
				// the row cap.
				list = _databaseSession.Query(new FetchOutgoingLinksQuery(_websiteAuditCrawl, url.UrlHash, false, page, 100));
				if (!list.HasItems())
				{
					break;
				}
				page++;
				foreach (OutgoingLink item in list)
				{
					AddCellValue(row, 1, item.Href);
					AddCellValue(row, 2, item.AnchorText?.Trim());
					AddCellValue(row, 3, item.IsRelNofollow.ToYesOrNoString());
					AddCellValue(row, 4, item.IsRobotsNofollow.ToYesOrNoString());
					AddCellValue(row, 5, item.IsImage.ToYesOrNoString());
					AddCellValue(row, 6, item.Location.ToString().SplitCamelCase());
					row++;
					if (row == ExcelExporterBaseClosedXml.MaximumRowCount)
					{
						break;
					}
				}
				if (row == ExcelExporterBaseClosedXml.MaximumRowCount)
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
			// Unlike the internal sheet, column 6 here is a yes/no flag for whether the link
			// location is LinkLocation.Content, not the location name.
			AddColumnHeader("Content Area", 6);
			int row = 2;
			int page = 1;
			while (true)
			{
				list = _databaseSession.Query(new FetchOutgoingLinksQuery(_websiteAuditCrawl, url.UrlHash, true, page, 100));
				if (!list.HasItems())
				{
					break;
				}
				page++;
				foreach (OutgoingLink item in list)
				{
					AddCellValue(row, 1, item.Href);
					AddCellValue(row, 2, item.AnchorText?.Trim());
					AddCellValue(row, 3, item.IsRelNofollow.ToYesOrNoString());
					AddCellValue(row, 4, item.IsRobotsNofollow.ToYesOrNoString());
					AddCellValue(row, 5, item.IsImage.ToYesOrNoString());
					AddCellValue(row, 6, (item.Location == LinkLocation.Content).ToYesOrNoString());
					row++;
					if (row == ExcelExporterBaseClosedXml.MaximumRowCount)
					{
						break;
					}
				}
				if (row == ExcelExporterBaseClosedXml.MaximumRowCount)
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
			// Anchor text comes back as name and count pairs in a single query, with no paging.
			IEnumerable<NameAndCountItem> enumerable = _databaseSession.Query(new FetchIncomingAnchorTextQuery(_websiteAuditCrawl, url.UrlHash));
			if (!enumerable.HasItems())
			{
				return;
			}
			AddNewWorkSheet("Incoming Anchor Text");
			AddColumnHeader("Count", 1);
			AddColumnHeader("Text", 2);
			int row = 2;
			foreach (NameAndCountItem item in enumerable)
			{
				// Count goes in column 1 and the text in column 2, the reverse of the field order.
				AddCellValue(row, 1, item.Count);
				AddCellValue(row, 2, item.Name);
				row++;
				if (row == ExcelExporterBaseClosedXml.MaximumRowCount)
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
			// Mirrors AddIncomingAnchorText, but uses the outgoing anchor text query and sheet
			// name.
			IEnumerable<NameAndCountItem> enumerable = _databaseSession.Query(new FetchOutgoingAnchorTextQuery(_websiteAuditCrawl, url.UrlHash));
			if (!enumerable.HasItems())
			{
				return;
			}
			AddNewWorkSheet("Outgoing Anchor Text");
			AddColumnHeader("Count", 1);
			AddColumnHeader("Text", 2);
			int row = 2;
			foreach (NameAndCountItem item in enumerable)
			{
				AddCellValue(row, 1, item.Count);
				AddCellValue(row, 2, item.Name);
				row++;
				if (row == ExcelExporterBaseClosedXml.MaximumRowCount)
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
			// The property list comes from DataBuilder for this crawl, so which fields appear
			// depends on the crawl.
			List<System.Reflection.PropertyInfo> list = DataBuilder.ExportProperties<UrlResource>(_websiteAuditCrawl);
			AddNewWorkSheet("URL Details");
			// Laid out vertically: one row per property, label in column 1 and value in column 2,
			// with no header row.
			int row = 1;
			// Turns the URL record into a name-to-value dictionary so each exported property's
			// value can be looked up by its PropertyInfo name.
			IDictionary<string, object> dictionary = (IDictionary<string, object>)DynamicConverter.Convert(url, false);
			foreach (System.Reflection.PropertyInfo item in list)
			{
				// The display label comes from the first ReportColumnAttribute found on the
				// property, inherited ones included.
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
				if (reportColumnAttribute == null)
				{
					break;
				}
				AddCellValue(row, 1, reportColumnAttribute.DisplayName);
				object value = null;
				// A property missing from the dictionary throws KeyNotFoundException; it is
				// swallowed so the value stays null.
				try
				{
					value = dictionary[item.Name];
				}
				catch
				{
				}
				// Both a missing key and a stored null show as "Not Set".
				AddCellValue(row, 2, value ?? "Not Set");
				row++;
				if (row == ExcelExporterBaseClosedXml.MaximumRowCount)
				{
					break;
				}
			}
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Failed to add URL data sheet to URL details export {UrlId} {WebsiteAuditCrawlId}", _id, _websiteAuditCrawl.Id);
		}
		// These widths are applied even when the try block failed partway, to whichever worksheet
		// is current.
		SetColWidth(1, 16.0);
		SetColWidth(2, 39.0);
	}
}
