/*
 * Adds nothing to the shared licensed report fields it inherits.
 */
namespace Dalrotix.License.Abstractions.Licenses
{
    public class CheckUserLicenseRequest : LicensedReportRequest
    {
    }
}
