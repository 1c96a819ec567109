/*
 * Settable IGoogleSheetItem implementation; an unset title, index and id stay null, and
 * ShouldCreateSheet starts false.
 */
#nullable enable

namespace Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;

public class GoogleSheetItem : IGoogleSheetItem
{
	public string? Title { get; set; }
	public int? SheetIndex { get; set; }
	public int? SheetId { get; set; }
	public bool ShouldCreateSheet { get; set; }
}
