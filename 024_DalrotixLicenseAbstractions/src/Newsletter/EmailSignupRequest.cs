namespace Dalrotix.License.Abstractions.Newsletter
{
    /// <summary>
    /// Newsletter sign-up sent to the licence service; the email is the address signed up.
    /// </summary>
    public class EmailSignupRequest
    {
        public string? Email { get; set; }
    }
}
