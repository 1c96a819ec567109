/*
 * Declares PreAuditHub, PreAuditTask and PreAuditTaskManager, none of which has members.
 */
using System.Collections.Concurrent;

namespace Dalrotix.Core.WebsiteAuditor.Hubs;

public class PreAuditHub
{
}

public class PreAuditTask
{
}

public class PreAuditTaskManager
{
}
