/*
 * Export option bag with no initializers: ExportType starts at Export, the zero member, the
 * strings and HtmlTemplateNumber start null, and every bool starts false.
 */
#nullable enable

namespace Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;

public class GoogleSheetsExportSettings
{
	public GoogleSheetsExportType ExportType { get; set; }
	public string? SheetName { get; set; }
	public string? FileName { get; set; }
	public bool AddSummarySheet { get; set; }
	public bool OverwriteExistingFile { get; set; }
	public string? HtmlTemplateName { get; set; }
	public int? HtmlTemplateNumber { get; set; }
	public bool AddTitleDomainName { get; set; }
	public bool AddTitleDate { get; set; }
	public bool ResetToDefaultRowCount { get; set; }
}
