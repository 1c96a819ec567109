/*
 * Resolves the shared ApplicationBuilder once at construction and forwards stop requests to it, so
 * that builder must already be registered in the static service collection when this controller is
 * created.
 */
using System;
using System.Threading.Tasks;
using Dalrotix.Configuration;
using Dalrotix.Core;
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
