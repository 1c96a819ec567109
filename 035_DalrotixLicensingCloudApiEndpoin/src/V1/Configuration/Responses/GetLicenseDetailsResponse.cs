/*
 * Returns the license owner's identity and contact details, the expiry date and the IP address.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Configuration.Responses;

public sealed class GetLicenseDetailsResponse
{
   public int OwnerUserId { get; set; }
   public string? FirstName { get; set; }
   public string? LastName { get; set; }
   public string? OwnerEmail { get; set; }
   /// <summary>
   /// Nullable, so a license may have no expiry date.
   /// </summary>
   public DateTime? ExpiryDate { get; set; }
   public string? IpAddress { get; set; }
}
