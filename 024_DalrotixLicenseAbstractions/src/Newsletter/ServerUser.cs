namespace Dalrotix.License.Abstractions.Newsletter
{
    /// <summary>
    /// One user of a server licence as the licence service lists it; IsCurrentUser is set locally.
    /// </summary>
    public class ServerUser
    {
        public int UserId { get; set; }
        public string Uuid { get; set; } = string.Empty;
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public bool IsCurrentUser { get; set; }
    }
}
