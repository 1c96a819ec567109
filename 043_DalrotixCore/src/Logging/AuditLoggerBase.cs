using Serilog;

namespace Dalrotix.Core.Logging;

/// <summary>
/// Base for work done for one audit: it logs through the audit logger handed in by its creator.
/// </summary>
public abstract class AuditLoggerBase
{
    protected AuditLoggerBase(ILogger auditLogger)
    {
        Logger = auditLogger;
    }

    protected ILogger Logger { get; }
}
