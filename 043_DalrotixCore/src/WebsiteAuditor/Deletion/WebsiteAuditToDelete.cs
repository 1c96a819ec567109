/*
 * Pairs a website audit id with a path for deletion.
 */
namespace Dalrotix.Core.WebsiteAuditor.Deletion
{
    public class WebsiteAuditToDelete
    {
        public long Id { get; set; }
        public string Path { get; set; }
    }
}
