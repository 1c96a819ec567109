using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Registers the SQLite-backed quota store.
/// </summary>
public static class QuotaStoreServiceCollectionExtensions
{
	/// <summary>
	/// Registers the single-file SQLite quota store as a singleton.
	/// </summary>
	/// <param name="services">The service collection.</param>
	/// <returns>The same <paramref name="services" /> instance.</returns>
	public static IServiceCollection AddDalrotixSqliteQuotaStore(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);

		// A singleton is used so every guard shares one store and its counts.
		_ = services.AddSingleton<IQuotaStore, SqliteQuotaStore>();

		return services;
	}
}
