/*
 * Shared export constants: a workbook file name and a maximum export row count of 1,000,000.
 */
namespace Dalrotix.WebsiteAuditor.Contracts {

    public class WebsiteAuditorConstants
    {
        public const string ExportFileName = "Export.xlsx";

        public const int MaximumNumberOfExportRows = 1000000;
    }

}
