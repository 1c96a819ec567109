namespace Dalrotix.License.Abstractions.Newsletter
{
    /// <summary>
    /// Adds a user to a server licence (Email, FirstName, LastName as in the cloud API's AddUserRequest);
    /// the desktop fills in the machine, licence and acting user.
    /// </summary>
    public class AddServerUserRequest
    {
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }

        public string? MachineId { get; set; }
        public int SubscriptionLicenseId { get; set; }
        public int UserId { get; set; }
    }
}
