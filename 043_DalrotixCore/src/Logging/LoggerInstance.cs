/*
 * Both properties look up the same service-provider logger on every access, typed as ILokiLogger
 * or as Serilog ILogger.
 */
using Serilog;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.Core.Logging;

public static class LoggerInstance
{
    public static ILokiLogger LokiLogger => StaticServiceProvider.Common.LokiLogger;

    public static ILogger Logger => StaticServiceProvider.Common.LokiLogger;
}
