/*
 * Inherits the licensed report fields unchanged, placed in the subscription namespace.
 */
using Dalrotix.License.Abstractions.Licenses;

namespace Dalrotix.License.Abstractions.Subscription
{
    public class CheckSubscriptionLicenseRequest : LicensedReportRequest
    {
    }
}
