/*
 * Reports a success flag together with an error message string.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Responses
{
    public class ProjectMoverResponse
    {
        public bool Success { get; set; }

        public string Error { get; set; }
    }
}
