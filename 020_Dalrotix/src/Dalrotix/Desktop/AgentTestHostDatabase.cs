/*
 * Registers a scoped main database session for the agent test host, pointing at the given
 * directory and using silent loggers, so nothing is logged.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Desktop;

internal static class AgentTestHostDatabase
{
    public static void Register(IServiceCollection services, string databaseDirectory)
    {
        services.AddScoped<IMainDatabaseSession>(_ => new MainDatabaseSession(
            Logger.None,
            databaseDirectory,
            new DesktopConnectionStringBuilder(Logger.None)));
    }
}
