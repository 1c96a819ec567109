/*
 * Shared shape of a sheet entry: a nullable title, index and id, plus a flag for creating the
 * sheet.
 */
#nullable enable

namespace Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;

public interface IGoogleSheetItem
{
	public string? Title { get; set; }
	public int? SheetIndex { get; set; }
	public int? SheetId { get; set; }
	public bool ShouldCreateSheet { get; set; }
}
