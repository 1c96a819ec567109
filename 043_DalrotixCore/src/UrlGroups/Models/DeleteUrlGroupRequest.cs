/*
 * Carries a UrlGroup with three independent flags choosing where it is deleted.
 */
namespace Dalrotix.Core.UrlGroups.Models;

public class DeleteUrlGroupRequest
{
    public bool DeleteGlobal { get; set; }
    public bool DeleteProject { get; set; }
    public bool DeleteAudit { get; set; }
    public UrlGroup UrlGroup { get; set; }
}
