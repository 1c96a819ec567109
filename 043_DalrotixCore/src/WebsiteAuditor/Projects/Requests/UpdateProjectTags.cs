/*
 * Request holding a project id and a list of tags, each with a Uuid and a Name. The nested
 * ProjectTag record is a separate type from the data-layer ProjectTag.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Requests
{
    public sealed record UpdateProjectTags
    {
        public sealed record ProjectTag
        {
            public string Uuid { get; set; }
            public string Name { get; set; }
        }

        public long ProjectId { get; set; }

        public List<ProjectTag> ProjectTags { get; set; }
    }
}
