/*
 * Carries the license id that the Activate and Deactivate routes bind.
 */
namespace Dalrotix.Core.Licensing.Models.Request
{
    public class SubscriptionLicenseRequest
    {
        public int SubscriptionLicenseId { get; set; }
    }
}
