/*
 * Delegates stopping the application to an ApplicationBuilder that is resolved once, at
 * construction, from the static service provider. GetRequiredService makes construction throw if
 * no ApplicationBuilder is registered there.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Configuration;
using Dalrotix.Core;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

public class ApplicationController : IApplicationController
{
    private readonly ApplicationBuilder _applicationBuilder;

    public ApplicationController()
    {
        _applicationBuilder = StaticServiceProvider.ServiceCollection.GetRequiredService<ApplicationBuilder>();
    }

    public static void UpdateSettings(Action<Settings> settingsAction)
    {
    }

    public async Task StopAsync()
    {
        await _applicationBuilder.StopAsync();
    }
}
