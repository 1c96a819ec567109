using System.Net;
using System.Net.Sockets;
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

    /// <summary>
    /// Starts <paramref name="listener"/> on a free 127.0.0.1 port and returns its base URL. A port
    /// found free can be taken by a parallel test before the listener binds it, so a taken port is
    /// given up for another.
    /// </summary>
    public static string StartOnFreeLoopbackPort(HttpListener listener)
    {
        for (var attempt = 1; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Clear();
            listener.Prefixes.Add(url);
            try
            {
                listener.Start();
                return url;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
            }
        }
    }
}
