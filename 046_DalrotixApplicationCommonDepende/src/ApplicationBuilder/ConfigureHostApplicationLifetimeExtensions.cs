/*
 * Ties the web host's lifetime to an application-level lifetime object in both directions, logging
 * each step. When the host begins stopping, application.Close() is called, and when the
 * application raises Closed, the host is asked to stop. Call it after the service provider is
 * built, because it resolves IHostApplicationLifetime from app.ApplicationServices.
 */
#region Usings

using Serilog;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

using Dalrotix.Common;

#endregion

namespace Dalrotix.Application.Common.DependencyInjection.ApplicationBuilder;

public static class ConfigureHostApplicationLifetimeExtensions
{
	
	#region Public Methods
	public static void ConfigureHostApplicationLifetime(this IApplicationBuilder app, IApplicationLifetime application, ILogger logger)
	{
		// default application life time at controller level
		Microsoft.Extensions.Hosting.IHostApplicationLifetime applicationLifetime = app.ApplicationServices.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>();
		applicationLifetime.ApplicationStopped.Register(() => logger.Information($"[{nameof(ConfigureHostApplicationLifetimeExtensions)}.{nameof(ConfigureHostApplicationLifetime)}] Web service stopped."));
		applicationLifetime.ApplicationStopping.Register(() =>
		{
			logger.Information($"[{nameof(ConfigureHostApplicationLifetimeExtensions)}.{nameof(ConfigureHostApplicationLifetime)}] Web service stopping.");
			application.Close();
		});
		// Subscribed with +=, so each call of this method adds one more handler and one more
		// StopApplication request.
		application.Closed += () =>
		{
			logger.Information($"[{nameof(ConfigureHostApplicationLifetimeExtensions)}.{nameof(ConfigureHostApplicationLifetime)}] Application closing down Web service.");
			applicationLifetime.StopApplication();
		};
	}
	#endregion
}
