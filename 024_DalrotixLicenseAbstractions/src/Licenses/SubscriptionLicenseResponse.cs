/*
 * Wraps one subscription license, which may be null, as a response.
 */
using Dalrotix.License.Abstractions.Subscription;

namespace Dalrotix.License.Abstractions.Licenses;

public sealed record SubscriptionLicenseResponse
{
    public SubscriptionLicense? License { get; set; }
}
