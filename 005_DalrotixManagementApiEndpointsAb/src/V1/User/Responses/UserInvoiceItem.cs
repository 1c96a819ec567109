namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Responses;

/// <summary>
/// One invoice of the user in the detailed user view.
/// </summary>
public sealed class UserInvoiceItem
{
    public int Id { get; set; }
    public int SubscriptionId { get; set; }
    public decimal Amount { get; set; }
    public string? Currency { get; set; }
    public DateTime CreatedDate { get; set; }
}
