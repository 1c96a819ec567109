using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dalrotix.Common;
using Dalrotix.Core.Data.SchemaCatalog;

namespace Dalrotix.Core.Data.SchemaCatalog
{
    public static class SchemaCatalogServiceCollectionExtensions
    {
        /// <summary>
        /// Registers <see cref="SchemaCatalogRegistry"/> as a singleton. Idempotent, so
        /// callers can wire this up without worrying about ordering or duplicate registrations.
        /// </summary>
        public static IServiceCollection AddSchemaCatalog(this IServiceCollection services)
        {
            // TryAdd leaves an existing registration in place. The single instance is built and
            // validated on first resolution, and it throws there if the catalog is inconsistent.
            services.TryAddSingleton<SchemaCatalogRegistry>();
            return services;
        }
    }
}
