/*
 * Registers SignalR with fixed hub options and adds T to the service container as a singleton.
 */
#region Usings

using System;

using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;


#endregion

namespace Dalrotix.Application.Common.DependencyInjection.Services;

public static class AddSignalRExtensions
{
	public static void AddSignalRConfiguration<T>(this IServiceCollection services)
	{
		services.AddSignalR(options =>
		{
			options.EnableDetailedErrors = true;
			// A client that sends nothing for five minutes is disconnected.
			options.ClientTimeoutInterval = TimeSpan.FromMinutes(5);
			options.HandshakeTimeout = TimeSpan.FromMinutes(1);
			options.EnableDetailedErrors = true;
			options.KeepAliveInterval = TimeSpan.FromSeconds(15);
			options.MaximumParallelInvocationsPerClient = 50;
		});

		// Registered under T itself, so callers get the one shared instance by asking for T.
		services.AddSingleton(typeof(T));
	}
} 
