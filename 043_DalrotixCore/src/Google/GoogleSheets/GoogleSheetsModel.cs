/*
 * Plain data holders for Google Sheets exports. One type describes a target sheet: its title,
 * optional index and id, and whether it must be created. The other carries the export type, sheet
 * and file names, a summary-sheet flag and an HTML template.
 */
using Dalrotix.Core.HtmlTemplates;

namespace Dalrotix.Core.Google.GoogleSheets
{
    internal interface IGoogleSheetItem
    {
        string Title { get; set; }

        int? SheetIndex { get; set; }

        int? SheetId { get; set; }

        bool ShouldCreateSheet { get; set; }
    }

    internal class GoogleSheetItem : IGoogleSheetItem
    {
        public string Title { get; set; }

        public int? SheetIndex { get; set; }

        public int? SheetId { get; set; }

        public bool ShouldCreateSheet { get; set; }
    }

    internal class GoogleSheetsExportSettings
    {
        public GoogleSheetsExportType ExportType { get; set; }

        public string SheetName { get; set; }

        public string FileName { get; set; }

        public bool AddSummarySheet { get; set; }

        public HtmlTemplate HtmlTemplate { get; set; }
    }
}
