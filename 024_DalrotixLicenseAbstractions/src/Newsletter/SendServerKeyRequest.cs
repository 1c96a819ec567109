namespace Dalrotix.License.Abstractions.Newsletter
{
    /// <summary>
    /// Asks the licence service to mail a server key or invite (Name, Email, Key as in the cloud API's
    /// SendUserServerKeyRequest); the desktop fills in the sender and the server's address.
    /// </summary>
    public class SendServerKeyRequest
    {
        public string? Name { get; set; }
        public string? Email { get; set; }
        public string? Key { get; set; }

        public int UserId { get; set; }
        public string? MachineId { get; set; }

        public string Host { get; set; } = string.Empty;
        public string Port { get; set; } = string.Empty;
        public string? PublicUrl { get; set; }
    }
}
