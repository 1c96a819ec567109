/*
 * Contract for one Google Sheets sheet, given by title, optional index and id and a create flag,
 * plus the export type enum, which goes to JSON through the custom JsonStringEnumMemberConverter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;

public interface IGoogleSheetItem
{
    string Title { get; set; }
    int? SheetIndex { get; set; }
    int? SheetId { get; set; }
    bool ShouldCreateSheet { get; set; }
}

[JsonConverter(typeof(JsonStringEnumMemberConverter<GoogleSheetsExportType>))]
public enum GoogleSheetsExportType
{
    Export,
    Hint,
    HtmlTemplateExport,
    HtmlTemplateHint,
    SegmentExport,
    SegmentHint,
    Project
}
