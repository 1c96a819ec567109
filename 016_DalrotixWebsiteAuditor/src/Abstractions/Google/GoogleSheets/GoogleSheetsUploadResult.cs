/*
 * Builds Google Sheets and Drive URLs by interpolating the stored ids; a null id leaves that
 * segment empty.
 */
#nullable enable

namespace Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;

public class GoogleSheetsUploadResult
{
	public string? SpreadsheetId { get; set; }
	public string? FolderId { get; set; }
	public string? GetSpreadsheetUrl() => $"https://docs.google.com/spreadsheets/d/{SpreadsheetId}/edit";
	public string? GetFolderUrl() => $"https://drive.google.com/drive/folders/{FolderId}";
}
