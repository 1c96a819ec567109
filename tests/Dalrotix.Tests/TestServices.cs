using Dalrotix.Core;
using Dalrotix.Core.Data;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;

namespace Dalrotix.Tests;

/// <summary>A Loki logger that drops every event, for tests that register the program's static services.</summary>
internal sealed class QuietLokiLogger : ILokiLogger
{
    public void Write(LogEvent logEvent) { }
    public void UpdateConsoleLogEventLevel(LogEventLevel level) { }
    public void UpdateLokiLogEventLevel(LogEventLevel level) { }
    public void AddGlobalEnrichProperty(string name, object value) { }
    public void Flush() { }
}

internal static class TestServices
{
    /// <summary>
    /// The database commands, sessions and exporters read the logger, config and connection strings
    /// from the program's static provider.
    /// </summary>
    public static void InitStaticProvider() =>
        StaticServiceProvider.Init(new ServiceCollection()
            .AddSingleton<ILokiLogger, QuietLokiLogger>()
            .AddSingleton(new DalrotixConfig())
            .AddSingleton<IConnectionStringBuilder>(new DesktopConnectionStringBuilder(Logger.None))
            .BuildServiceProvider());
}
