/*
 * Request carrying the Uuid of the tag to delete.
 */
namespace Dalrotix.Core.WebsiteAuditor.Projects.Requests
{
    public sealed record DeleteProjectTag
    {
        public string Uuid { get; set; }
    }
}
