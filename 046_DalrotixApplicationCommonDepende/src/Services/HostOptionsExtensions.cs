/*
 * Sets how many seconds the host waits for hosted services to stop during shutdown (default 30),
 * so passing 45 allows 45 seconds, and returns services for chaining.
 */
#region Usings

using System;

using Microsoft.Extensions.DependencyInjection;

#endregion

namespace Dalrotix.Application.Common.DependencyInjection.Services;

public static class HostOptionsExtensions
{
	#region Public Methods
	
	public static IServiceCollection AddHostOptionsConfiguration(this IServiceCollection services, int gracefulApplicationShutdownTimeout = 30)
	{
		return services.Configure<Microsoft.Extensions.Hosting.HostOptions>(option => option.ShutdownTimeout = TimeSpan.FromSeconds(gracefulApplicationShutdownTimeout));
	}

	#endregion
}
