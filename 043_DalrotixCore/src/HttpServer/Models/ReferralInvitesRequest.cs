/*
 * Request naming a machine, subscription license and user, with a nested invitee type carrying
 * first name, last name and email per invite.
 */
namespace Dalrotix.Core.HttpServer.Models;

public class ReferralInvitesRequest
{
    public string MachineId { get; set; }

    public int SubscriptionLicenseId { get; set; }

    public ReferralInvite[] Invites { get; set; }

    public int UserId { get; set; }

    public class ReferralInvite
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
    }
}
