/*
 * Carries a UrlGroup with three independent flags choosing where it is saved.
 */
namespace Dalrotix.Core.UrlGroups.Models;

public class SaveUrlGroupRequest
{
    public bool SaveGlobal { get; set; }
    public bool SaveAudit { get; set; }
    public bool SaveProject { get; set; }
    public UrlGroup UrlGroup { get; set; }
}
