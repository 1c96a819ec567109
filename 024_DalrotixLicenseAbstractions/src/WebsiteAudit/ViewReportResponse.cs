/*
 * Reports whether a report may be viewed, or why not.
 */
namespace Dalrotix.License.Abstractions.WebsiteAudit
{
    public class ViewReportResponse
    {
        public bool CanViewReport { get; set; }

        public bool UpgradeRequired { get; set; }

        public string? Error { get; set; }

        /// <summary>
        /// New instances start with UpgradeRequired true and CanViewReport false.
        /// </summary>
        public ViewReportResponse()
        {
            UpgradeRequired = true;
        }
    }
}
