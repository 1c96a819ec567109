/*
 * Builds an Excel workbook of hints with one worksheet per hint group, reusing an earlier export
 * when one already exists at the computed path. Generate derives the path and returns SendFile for
 * an existing file; otherwise it falls through to Export. Export runs its work inside the base
 * Export callback, reporting progress, adding a sheet per group and then saving.
 */
using System.Web;
using Serilog;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Exporters;

public sealed class HintsExcelExporter : HintsExporter
{
	public HintsExcelExporter(ILogger logger, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) 
		: base(logger, websiteAuditCrawl, databaseSession)
	{
	}

	internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
	{
		var filePath = ExcelExporterBaseClosedXml.GenerateFilePath(websiteAuditCrawl, "hints");

		// If checking for or sending the existing file throws, the error is only logged and the
		// export is regenerated.
		try
		{
			if (ExcelExporterBaseClosedXml.IsExportAlreadyGenerated(filePath))
			{
				return SendFile(filePath);
			}
		}
		catch (Exception e)
		{
			Logger.Error(e, "Error occurred whilst generating link report for {WebsiteAuditCrawlId}",
				WebsiteAuditCrawlId);
		}

		return Export(filePath);
	}

	internal override string Export(string fileSavePath)
	{
		Export(() =>
		{
			try
			{
				var i = 1;
				var maxProgress = 100;

				SendMessage("Fetching Hints", i++, maxProgress);
				// Hints
				var sections = HintsClient.FetchHintsGrouped();
				const int additionalCount = 3;
				// The progress total is reset once the groups are known: fetch, one step per
				// group, save and completion. With 4 groups it becomes 7: fetch uses 1, the groups
				// use 2–5, save uses 6, and completion reports 7.
				var totalSections = maxProgress = sections.Count + additionalCount;

				foreach (var section in sections)
				{
					SendMessage($"Adding {section.Key} Hints Sheets", i++, maxProgress);
					AddSectionHintsSheet(section.Key, section.Value);
				}

				SendMessage("Saving Section Hints Export", i++, maxProgress);
				Save(fileSavePath);

				SendMessage("Completed Section Hints Export", totalSections, maxProgress);
			}
			catch (Exception e)
			{
				Logger.Error(e, "Error occurred whilst generating hints export for {WebsiteAuditCrawlId}",
					WebsiteAuditCrawlId);
				// Rethrown after logging, so the failure leaves this callback instead of being
				// swallowed here.
				throw;
			}
		});

		return fileSavePath;
	}


	private void AddSectionHintsSheet(string sectionName, List<Hint> hints)
	{
		AddNewWorkSheet(sectionName);

		AddColumnHeader("Total", 1);
		AddColumnHeader("Id", 2);
		AddColumnHeader("Icon", 3);
		AddColumnHeader("InformationUrl", 4);
		AddColumnHeader("Title", 5);
		AddColumnHeader("Type", 6);
		AddColumnHeader("Warning Type", 7);
		AddColumnHeader("Section", 8);
		AddColumnHeader("Sub Section", 9);
		AddColumnHeader("SectionUrl", 10);
		AddColumnHeader("Columns", 11);
		AddColumnHeader("In Stats", 12);

		// Row 1 holds the headers, so data starts at row 2, with one row per hint in list order.
		var rowIndex = 2;
		foreach (var row in hints)
		{
			AddCellValue(rowIndex, 1, GetCount(row.GetHintId()));
			AddCellValue(rowIndex, 2, row.GetHintId());
			AddCellValue(rowIndex, 3, row.Icon);
			AddCellValue(rowIndex, 4, row.InformationUrl);
			AddCellValue(rowIndex, 5, HttpUtility.HtmlDecode(row.Title));
			AddCellValue(rowIndex, 6, row.Type.ToString());
			AddCellValue(rowIndex, 7, row.WarningType.ToString());
			AddCellValue(rowIndex, 8, row.Section);
			AddCellValue(rowIndex, 9, row.SubSection);
			AddCellValue(rowIndex, 10, row.SectionUrl);
			// The columns are joined with commas and no spaces, so an empty list gives an empty
			// cell.
			AddCellValue(rowIndex, 11, string.Join(",", row.Columns));
			AddCellValue(rowIndex, 12, HasProperty(row.Id).ToString());
			rowIndex++;
		}
	}
}
