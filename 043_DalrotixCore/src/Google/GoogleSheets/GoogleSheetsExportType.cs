/*
 * Lists the export kinds, each paired with a hint or template variant.
 */
namespace Dalrotix.Core.Google.GoogleSheets
{
    internal enum GoogleSheetsExportType
    {
        Export,
        Hint,
        HtmlTemplateExport,
        HtmlTemplateHint,
        SegmentExport,
        SegmentHint
    }
}
