/*
 * Holds core constants on top of WebsiteAuditorConstants: a GemBox spreadsheet key, default start
 * row 1 and start column 0.
 */
namespace Dalrotix.Core;

using Dalrotix.WebsiteAuditor.Contracts;

public sealed class Constants : WebsiteAuditorConstants
{
    internal static string GemboxSpreadSheetKey = "YOUR-GEMBOX-SPREADSHEET-KEY";
    
    internal const int DefaultStartRowNumber = 1;
    internal const int DefaultStartColumnNumber = 0; // Column A
}
