/*
 * Extends the shared licensed report fields with a queue count and three decimal timing
 * measurements.
 */
namespace Dalrotix.License.Abstractions.Licenses
{
    public class CheckMachineLicenseRequest : LicensedReportRequest
    {
        public int Queued { get; set; }
        public decimal ResponseTime { get; set; }
        public decimal DownloadTime { get; set; }
        public decimal ParseTime { get; set; }
    }
}
