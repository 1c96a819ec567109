using Serilog;

namespace Dalrotix.Core.Logging;

/// <summary>
/// Base for long-lived services that log through the application's global logger, tagged with
/// the concrete type as the source context.
/// </summary>
public abstract class LoggerBase
{
    protected LoggerBase()
    {
        Logger = Log.ForContext(GetType());
    }

    protected ILogger Logger { get; }
}
