/*
 * Mutable IGoogleSheetItem for one sheet: a title, an optional index and id, and a create flag.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;

public class GoogleSheetItem : IGoogleSheetItem
{
    public string Title { get; set; }
    public int? SheetIndex { get; set; }
    public int? SheetId { get; set; }
    public bool ShouldCreateSheet { get; set; }
}
