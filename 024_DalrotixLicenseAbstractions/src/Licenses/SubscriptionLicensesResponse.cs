/*
 * Wraps a possibly null sequence of subscription licenses as a response.
 */
using System.Collections.Generic;
using Dalrotix.License.Abstractions.Subscription;

namespace Dalrotix.License.Abstractions.Licenses;

public sealed record SubscriptionLicensesResponse
{
    public IEnumerable<SubscriptionLicense>? Licenses { get; set; }
}
