/*
 * SheetIndex and SheetId are nullable, so either one may be left unset.
 */
namespace Dalrotix.Core.Google.GoogleSheets
{
    internal interface IGoogleSheetItem
    {
        string Title { get; set; }
        int? SheetIndex { get; set; }
        int? SheetId { get; set; }
        bool ShouldCreateSheet { get; set; }
    }
}
