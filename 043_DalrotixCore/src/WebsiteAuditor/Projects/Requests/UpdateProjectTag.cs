/*
 * Request carrying a tag's Uuid and its new Name.
 */
namespace Dalrotix.Core.WebsiteAuditor.Projects.Requests
{
    public sealed record UpdateProjectTag
    {
        public string Uuid { get; set; }

        public string Name { get; set; }
    }
}
