/*
 * Settable options for a Google Sheets export: the export type, optional sheet, file and HTML
 * template name or number, and flags for a summary sheet, overwriting, title parts and row count
 * reset.
 */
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
