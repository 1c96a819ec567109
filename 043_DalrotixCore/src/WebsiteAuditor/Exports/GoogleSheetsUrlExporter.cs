/*
 * Exports one crawled URL's audit data to a new Google Sheets spreadsheet, with one sheet per
 * section. ExportUrl gets the section titles and their writer methods from InitSections and
 * creates the spreadsheet with one sheet per title. It then calls each writer with the URL
 * resource loaded by _id and that section's sheet id. Each writer builds delimited text in a
 * StringBuilder and hands it to PasteStringBuilderToSheet, passing _delimiter by ref. The shared
 * _completedUploads counter is bumped after the spreadsheet is created and after each writer that
 * pastes, and it drives the combined progress reported through CombinedProgress.
 */
using System.Text;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.Google;
using Dalrotix.Core.Google.GoogleSheets;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Query;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Exports;

public class GoogleSheetsUrlExporter : GoogleSheetsClient
{
	/// <summary>
	/// Id of the URL resource to export; it is used both to load the UrlResource and to query that
	/// URL's hints.
	/// </summary>
	private readonly long _id;
	private int _completedUploads;
	/// <summary>
	/// Column separator for the pasted text, starting as the current culture's list separator; it
	/// is not readonly because every paste passes it by ref.
	/// </summary>
	private string _delimiter;

	internal GoogleSheetsUrlExporter(IProcessDatabaseSession processDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, GoogleAccount googleAccount, long id, ILogger logger) : base(processDatabaseSession, websiteAuditCrawl, googleAccount)
	{
		_id = id;
		_delimiter = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
	}

	/// <summary>
	/// Sections are built before the spreadsheet so each one gets a sheet, and the writers run only
	/// after creation because they need the spreadsheet and the sheet ids. The result returned is
	/// the one from spreadsheet creation, not anything from the writers.
	/// </summary>
	internal GoogleSheetsUploadResult ExportUrl(string fileName)
	{
		var settings = new GoogleSheetsExportSettings
		{
			FileName = fileName,
			AddSummarySheet = true,
		};

		var sections = InitSections();

		var sheetItems = new Dictionary<string, IGoogleSheetItem>(StringComparer.Ordinal);
		// Starts at 1 and ends one above the section count, so it counts the creation step plus
		// one slot per section; it is used only as the progress divisor.
		var sheetId = 1;
		foreach (var section in sections.Keys)
		{
			var googleSheetItem = new GoogleSheetItem
			{
				Title = section,
				ShouldCreateSheet = true
			};
			sheetItems.Add(section, googleSheetItem);
			sheetId++;
		}

		var credential = GetAuthorisedCredential();
		var service = InitSheetsService(credential);

		var website = _mainDatabaseSession.Query(new GetWebsiteAuditQuery(_websiteAuditCrawl.WebsiteAuditId));
		// Falls back to the single website audit in the process database when the main database
		// returns no record or a record with no name.
		if (website == null || website.Name.IsNullOrEmpty())
		{
			website = _processDatabaseSession.Query(new GetSingleWebsiteAuditQuery());
		}
		website.DeserializeAll();

		var driveClient = new GoogleDriveClient(_processDatabaseSession, _websiteAuditCrawl, _googleAccount, website, credential);

		if (fileName.IsNullOrWhiteSpace())
		{
			fileName = "URL Export";
		}

		// Each slot gets an equal rounded share; with two sections the divisor is 3, giving 33 per
		// slot.
		var percentagePerUpload = (int)Math.Round(100m / sheetId, 0);
		// Scales a 0-100 report from the current upload into its slot and adds the slots already
		// done: with 33 per slot, one completed and progress 40, it reports 13.2 + 33 = 46.2,
		// rounded to 46.
		Progress += progress =>
		{
			var perProgress = percentagePerUpload * (progress / 100m);
			var completed = _completedUploads * percentagePerUpload;

			var combinedProgress = (perProgress + completed);
			CombinedProgress?.Invoke((int)Math.Round(combinedProgress, 0));
		};

		var spreadSheet = CreateSpreadSheetWithSheetsInFolders(driveClient, service, sheetItems.Values.ToList(), settings, out var result);

		// Counts spreadsheet creation as the first completed slot before any writer runs.
		_completedUploads++;
		Progress?.Invoke(100);

		var url = _processDatabaseSession.Query(new GetUrlResourceQuery(_id));
		foreach (var section in sections.Keys)
		{
			var getReport = sections[section];
			// The SheetId is read from the same item objects that were passed to
			// CreateSpreadSheetWithSheetsInFolders.
			var section1 = sheetItems[section].SheetId;
			getReport(settings, service, spreadSheet, url, section1);
		}
		return result;
	}

	/// <summary>
	/// Maps sheet titles to writer methods. URL details and hints are always included, resources
	/// only when resource analysis is on, and the five link sheets only when link analysis is on.
	/// The titles are distinct, so none of the Add calls collides.
	/// </summary>
	private Dictionary<string, Action<GoogleSheetsExportSettings, SheetsService, Spreadsheet, UrlResource, int?>> InitSections()
	{
		var sections = new Dictionary<string, Action<GoogleSheetsExportSettings, SheetsService, Spreadsheet, UrlResource, int?>>(StringComparer.Ordinal)
		{
			{ "URL Details", AddUrlData },
			{ "URL Hints", AddHints }
		};

		if (_websiteAuditCrawl.Settings.DoResourceAnalysis)
		{
			sections.Add("URL Resources", AddResources);
		}

		if (_websiteAuditCrawl.Settings.DoLinkAnalysis)
		{
			sections.Add("Incoming Links", AddIncomingLinks);
			sections.Add("Internal Outgoing Links", AddInternalOutgoingLinks);
			sections.Add("Incoming Anchor Text", AddIncomingAnchorText);
			sections.Add("Outgoing Anchor Text", AddOutgoingAnchorText);
			sections.Add("External Outgoing Links", AddExternalOutgoingLinks);
		}

		return sections;
	}

	/// <summary>
	/// Writes a two-column sheet with a display name and a value for each exportable UrlResource
	/// property.
	/// </summary>
	private void AddUrlData(GoogleSheetsExportSettings settings, SheetsService service, Spreadsheet spreadSheet, UrlResource url, int? sheetId)
	{
		var exportProperties = DataBuilder.ExportProperties<UrlResource>(_websiteAuditCrawl);

		var count = 1;

		// Property values keyed by property name, looked up below for each exported property.
		IDictionary<string, object> data = (IDictionary<string, object>)DynamicConverter.Convert(url, false);

		var sb = new StringBuilder();
		foreach (var property in exportProperties)
		{
			var attributes = property.GetCustomAttributes(true);
			ReportColumnAttribute? columnAttribute = null;
			foreach(var attribute in attributes)
			{
				columnAttribute = attribute as ReportColumnAttribute;
				if (columnAttribute != null)
				{
					break;
				}
			}
			// Ends the whole loop at the first property without a ReportColumnAttribute, so no
			// property after it is written.
			if(columnAttribute == null)
			{
				break;
			}
			

			// Rows are separated by newlines with no trailing newline, each row being a quoted
			// display name and a quoted value.
			if (count > 1)
			{
				sb.Append(Environment.NewLine);
			}

			sb.Append($"\"{columnAttribute.DisplayName}\"");
			sb.Append(_delimiter);
			object? value = null;

			// A name missing from the dictionary throws here; the swallowed exception leaves value
			// null, which is then written as Not Set.
			try
			{
				value = data[property.Name];
			}
			catch { }
			// Double quotes are removed so a value cannot end its quoted field early; for example,
			// say "hi" becomes "say hi".
			var workingValue = (value?.ToString() ?? "Not Set").Replace("\"", string.Empty);
			sb.Append($"\"{workingValue}\"");

			count++;
		}

		PasteStringBuilderToSheet(settings, service, spreadSheet, sb, sheetId, ref _delimiter);
		_completedUploads++;
	}

	private void AddHints(GoogleSheetsExportSettings settings, SheetsService service, Spreadsheet spreadSheet, UrlResource url, int? sheetId)
	{
		var hints = _processDatabaseSession.Query(new UrlHintsQuery(_id, _websiteAuditCrawl, _processDatabaseSession));

		// Writes a single column: each section name, then its hint titles, then an empty line. So
		// section A with one hint followed by section B gives A, the hint, a blank row, then B.
		// Unlike the other writers, it pastes and counts an upload even when there are no hints.
		var count = 1;
		var sb = new StringBuilder();
		foreach (var section in hints.SectionHints)
		{
			if (count > 1)
			{
				sb.Append(Environment.NewLine);
			}
			sb.Append($"\"{section.Name}\"");
			count++;
			foreach (var hint in section.Hints)
			{
				sb.Append(Environment.NewLine);
				sb.Append($"\"{hint.Title}\"");
				count++;
			}
			sb.Append(Environment.NewLine);
		}

		PasteStringBuilderToSheet(settings, service, spreadSheet, sb, sheetId, ref _delimiter);
		_completedUploads++;
	}

	private void AddResources(GoogleSheetsExportSettings settings, SheetsService service, Spreadsheet spreadSheet, UrlResource url, int? sheetId)
	{
		var resources = _processDatabaseSession.Query(new FetchResourcesForUrlQuery(url.UrlHash));
		// With no resources nothing is pasted and _completedUploads is not incremented, so this
		// section's share is never added to the progress total.
		if (!resources.HasItems())
		{
			return;
		}

		var sb = new StringBuilder();
		sb.Append("URL");
		sb.Append(_delimiter);
		sb.Append("HTTP Status");
		sb.Append(_delimiter);
		sb.Append("Content Type");
		sb.Append(_delimiter);
		sb.Append("Mime-Type");

		foreach (var resource in resources)
		{
			sb.Append(Environment.NewLine);
			// A null field is interpolated as an empty string, giving an empty quoted cell.
			sb.Append($"\"{resource.Url?.Replace("\"", string.Empty)}\"");
			sb.Append(_delimiter);
			sb.Append($"\"{resource.HttpStatusDescription?.Replace("\"", string.Empty)}\"");
			sb.Append(_delimiter);
			sb.Append($"\"{resource.ContentType?.Replace("\"", string.Empty)}\"");
			sb.Append(_delimiter);
			sb.Append($"\"{resource.HttpContentType?.Replace("\"", string.Empty)}\"");
		}

		PasteStringBuilderToSheet(settings, service, spreadSheet, sb, sheetId, ref _delimiter);
		_completedUploads++;
	}

	private void AddIncomingLinks(GoogleSheetsExportSettings settings, SheetsService service, Spreadsheet spreadSheet, UrlResource url, int? sheetId)
	{
		// A one-row page serves only as an existence check; with no links, nothing is pasted and
		// no upload is counted.
		var incomingLinks = _processDatabaseSession.Query(new FetchIncomingLinksQuery(_websiteAuditCrawl, url.UrlHash, pageNumber: 1, pageSize: 1));
		if (!incomingLinks.HasItems())
		{
			return;
		}

		var sb = new StringBuilder();
		sb.Append("URL");
		sb.Append(_delimiter);
		sb.Append("URL Rank");
		sb.Append(_delimiter);
		sb.Append("Text");
		sb.Append(_delimiter);
		sb.Append("Rel Nofollow");
		sb.Append(_delimiter);
		sb.Append("Robots Nofollow");
		sb.Append(_delimiter);
		sb.Append("Image");
		sb.Append(_delimiter);
		sb.Append("Content Area");

		var count = 1;
		// Pages through the links 100 at a time, with count as the page number, until a page comes
		// back empty. For example, 250 links take pages of 100, 100 and 50, then one empty query.
		while (true)
		{
			incomingLinks = _processDatabaseSession.Query(new FetchIncomingLinksQuery(_websiteAuditCrawl, url.UrlHash, pageNumber: count, pageSize: 100));
			if (!incomingLinks.HasItems())
			{
				break;
			}
			count++;
			foreach (var item in incomingLinks)
			{
				sb.Append(Environment.NewLine);
				sb.Append($"\"{item.Href?.Replace("\"", string.Empty)}\"");
				sb.Append(_delimiter);
				// The rank is written unquoted as a number.
				sb.Append(item.UrlRank);
				sb.Append(_delimiter);
				sb.Append($"\"{item.AnchorText?.Replace("\"", string.Empty)}\"");
				sb.Append(_delimiter);
				sb.Append(item.IsRelNofollow.ToYesOrNoString());
				sb.Append(_delimiter);
				sb.Append(item.IsRobotsNofollow.ToYesOrNoString());
				sb.Append(_delimiter);
				sb.Append(item.IsImage.ToYesOrNoString());
				sb.Append(_delimiter);
				// Content Area is Yes only when the link's location is LinkLocation.Content.
				sb.Append((item.Location == LinkLocation.Content).ToYesOrNoString());
			}
		}
		PasteStringBuilderToSheet(settings, service, spreadSheet, sb, sheetId, ref _delimiter);
		_completedUploads++;
	}

	private void AddInternalOutgoingLinks(GoogleSheetsExportSettings settings, SheetsService service, Spreadsheet spreadSheet, UrlResource url, int? sheetId)
	{
		// Follows the same probe-then-page pattern as AddIncomingLinks, limited to internal links
		// by external: false.
		var outgoingLinks = _processDatabaseSession.Query(new FetchOutgoingLinksQuery(_websiteAuditCrawl, url.UrlHash, external: false, pageNumber: 1, pageSize: 1));
		if (!outgoingLinks.HasItems())
		{
			return;
		}

		var sb = new StringBuilder();
		sb.Append("URL");
		sb.Append(_delimiter);
		sb.Append("URL Rank");
		sb.Append(_delimiter);
		sb.Append("Text");
		sb.Append(_delimiter);
		sb.Append("Rel Nofollow");
		sb.Append(_delimiter);
		sb.Append("Robots Nofollow");
		sb.Append(_delimiter);
		sb.Append("Image");
		sb.Append(_delimiter);
		sb.Append("Content Area");

		var count = 1;
		while (true)
		{
			outgoingLinks = _processDatabaseSession.Query(new FetchOutgoingLinksQuery(_websiteAuditCrawl, url.UrlHash, external: false, pageNumber: count, pageSize: 100));
			if (!outgoingLinks.HasItems())
			{
				break;
			}
			count++;
			foreach (var item in outgoingLinks)
			{
				sb.Append(Environment.NewLine);
				sb.Append($"\"{item.Href?.Replace("\"", string.Empty)}\"");
				sb.Append(_delimiter);
				sb.Append(item.UrlRank);
				sb.Append(_delimiter);
				sb.Append($"\"{item.AnchorText?.Replace("\"", string.Empty)}\"");
				sb.Append(_delimiter);
				sb.Append(item.IsRelNofollow.ToYesOrNoString());
				sb.Append(_delimiter);
				sb.Append(item.IsRobotsNofollow.ToYesOrNoString());
				sb.Append(_delimiter);
				sb.Append(item.IsImage.ToYesOrNoString());
				sb.Append(_delimiter);
				sb.Append((item.Location == LinkLocation.Content).ToYesOrNoString());
			}
		}
		PasteStringBuilderToSheet(settings, service, spreadSheet, sb, sheetId, ref _delimiter);
		_completedUploads++;
	}

	private void AddIncomingAnchorText(GoogleSheetsExportSettings settings, SheetsService service, Spreadsheet spreadSheet, UrlResource url, int? sheetId)
	{
		// Anchor texts come from one unpaged query, and each row gives an item's Count and its
		// quoted Name.
		var textItems = _processDatabaseSession.Query(new FetchIncomingAnchorTextQuery(_websiteAuditCrawl, url.UrlHash));
		if (!textItems.HasItems())
		{
			return;
		}

		var sb = new StringBuilder();
		sb.Append("Count");
		sb.Append(_delimiter);
		sb.Append("Text");

		foreach (var item in textItems)
		{
			sb.Append(Environment.NewLine);
			sb.Append(item.Count);
			sb.Append(_delimiter);
			sb.Append($"\"{item.Name?.Replace("\"", string.Empty)}\"");
		}

		PasteStringBuilderToSheet(settings, service, spreadSheet, sb, sheetId, ref _delimiter);
		_completedUploads++;
	}

	private void AddOutgoingAnchorText(GoogleSheetsExportSettings settings, SheetsService service, Spreadsheet spreadSheet, UrlResource url, int? sheetId)
	{
		// Mirrors AddIncomingAnchorText, but uses the outgoing anchor text query.
		var textItems = _processDatabaseSession.Query(new FetchOutgoingAnchorTextQuery(_websiteAuditCrawl, url.UrlHash));
		if (!textItems.HasItems())
		{
			return;
		}

		var sb = new StringBuilder();
		sb.Append("Count");
		sb.Append(_delimiter);
		sb.Append("Text");

		foreach (var item in textItems)
		{
			sb.Append(Environment.NewLine);
			sb.Append(item.Count);
			sb.Append(_delimiter);
			sb.Append($"\"{item.Name?.Replace("\"", string.Empty)}\"");
		}

		PasteStringBuilderToSheet(settings, service, spreadSheet, sb, sheetId, ref _delimiter);
		_completedUploads++;
	}

	private void AddExternalOutgoingLinks(GoogleSheetsExportSettings settings, SheetsService service, Spreadsheet spreadSheet, UrlResource url, int? sheetId)
	{
		// Works like AddInternalOutgoingLinks but with external: true, and neither the header nor
		// the rows have a URL Rank column.
		var outgoingLinks = _processDatabaseSession.Query(new FetchOutgoingLinksQuery(_websiteAuditCrawl, url.UrlHash, external: true, pageNumber: 1, pageSize: 1));
		if (!outgoingLinks.HasItems())
		{
			return;
		}

		var sb = new StringBuilder();
		sb.Append("URL");
		sb.Append(_delimiter);
		sb.Append("Text");
		sb.Append(_delimiter);
		sb.Append("Rel Nofollow");
		sb.Append(_delimiter);
		sb.Append("Robots Nofollow");
		sb.Append(_delimiter);
		sb.Append("Image");
		sb.Append(_delimiter);
		sb.Append("Content Area");

		var count = 1;
		while (true)
		{
			outgoingLinks = _processDatabaseSession.Query(new FetchOutgoingLinksQuery(_websiteAuditCrawl, url.UrlHash, external: true, pageNumber: count, pageSize: 100));
			if (!outgoingLinks.HasItems())
			{
				break;
			}
			count++;
			foreach (var item in outgoingLinks)
			{
				sb.Append(Environment.NewLine);
				sb.Append($"\"{item.Href?.Replace("\"", string.Empty)}\"");
				sb.Append(_delimiter);
				sb.Append($"\"{item.AnchorText?.Replace("\"", string.Empty)}\"");
				sb.Append(_delimiter);
				sb.Append(item.IsRelNofollow.ToYesOrNoString());
				sb.Append(_delimiter);
				sb.Append(item.IsRobotsNofollow.ToYesOrNoString());
				sb.Append(_delimiter);
				sb.Append(item.IsImage.ToYesOrNoString());
				sb.Append(_delimiter);
				sb.Append((item.Location == LinkLocation.Content).ToYesOrNoString());
			}
		}
		PasteStringBuilderToSheet(settings, service, spreadSheet, sb, sheetId, ref _delimiter);
		_completedUploads++;
	}
}
