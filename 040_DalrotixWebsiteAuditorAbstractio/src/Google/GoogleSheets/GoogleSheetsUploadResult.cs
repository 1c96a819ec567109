/*
 * Holds spreadsheet and folder ids from an upload and builds their Google Sheets and Google Drive
 * web URLs from them.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;

public class GoogleSheetsUploadResult
{
    public string? SpreadsheetId { get; set; }
    public string? FolderId { get; set; }

    public string GetSpreadsheetUrl() 
        => $"https://docs.google.com/spreadsheets/d/{SpreadsheetId}/edit";
        
    public string GetFolderUrl() 
        => $"https://drive.google.com/drive/folders/{FolderId}";
}
