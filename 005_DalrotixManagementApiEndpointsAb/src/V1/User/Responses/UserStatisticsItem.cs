/*
 * Counts a user's subscriptions, licenses and invoices, split into totals and active counts.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Responses;

public sealed class UserStatisticsItem
{
    public int TotalSubscriptions { get; set; }
    public int ActiveSubscriptions { get; set; }
    public int TotalLicenses { get; set; }
    public int ActiveLicenses { get; set; }
    public int TotalInvoices { get; set; }
    /// <summary>
    /// Decimal keeps the summed amounts exact and avoids binary floating-point rounding.
    /// </summary>
    public decimal TotalSpent { get; set; } // Sum of all invoice totals
}
