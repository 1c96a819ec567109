/*
 * Holds the spreadsheet and folder IDs from a Google Sheets upload and builds browser links to the
 * spreadsheet's edit page and to its Google Drive folder.
 */
namespace Dalrotix.Core.Google.GoogleSheets
{
    public class GoogleSheetsUploadResult
    {
        public string SpreadsheetId { get; set; }
        
        public string FolderId { get; set; }


        /// <summary>
        /// The ID is inserted as is, and a null ID leaves that path segment empty.
        /// </summary>
        public string GetSpreadsheetUrl()
        {
            return $"https://docs.google.com/spreadsheets/d/{SpreadsheetId}/edit";
        }

        public string GetFolderUrl()
        {
            return $"https://drive.google.com/drive/folders/{FolderId}";
        }
    }
}
