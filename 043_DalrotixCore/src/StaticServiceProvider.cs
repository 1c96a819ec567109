/*
 * Gives code that has no constructor injection static access to the application's service
 * container. Init stores the built provider and its scope factory, and the Common properties then
 * resolve a service from that provider on every read. Init must run before any lookup, because
 * both lookup methods throw on a null provider.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Monitoring.Logging;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;

namespace Dalrotix.Core;

public static class StaticServiceProvider
{
    public static void Init(IServiceProvider services)
    {
        ServiceCollection.Provider = services;
        // GetRequiredService throws if no scope factory is registered.
        ServiceCollection.ServiceScopeFactory = services.GetRequiredService<IServiceScopeFactory>();
    }

    /// <summary>
    /// Things that need to be initialised and reused
    /// </summary>
    public static class ServiceCollection
    {
        public static IServiceScopeFactory ServiceScopeFactory { get; set; } = null!;
        public static IServiceProvider Provider { get; set; } = null!;

        /// <summary>
        /// Throws when T is not registered, but returns null instead of throwing once the provider
        /// has been disposed.
        /// </summary>
        public static T? GetRequiredService<T>() where T : class
        {
            ArgumentNullException.ThrowIfNull(Provider);

            try
            {
                return Provider.GetRequiredService(typeof(T)) as T;
            }
            catch (ObjectDisposedException)
            {
                // fall back on default values where possible
                return default;
            }
        }

        /// <summary>
        /// Returns null both for an unregistered T and for a disposed provider.
        /// </summary>
        public static T? GetService<T>() where T : class
        {
            ArgumentNullException.ThrowIfNull(Provider);

            try
            {
                return Provider.GetService(typeof(T)) as T;
            }
            catch (ObjectDisposedException)
            {
                // fall back on default values where possible
                return default;
            }
        }
    }

    public static class Common
    {
        /// <summary>
        /// Each property resolves again on every read; whether the same instance comes back depends
        /// on how the type was registered.
        /// </summary>
        public static DalrotixConfig DalrotixConfig =>
            ServiceCollection.GetRequiredService<DalrotixConfig>();

        public static SettingsHelper SettingsHelper =>
            ServiceCollection.GetRequiredService<SettingsHelper>();

        public static ILokiLogger LokiLogger =>
            ServiceCollection.GetRequiredService<ILokiLogger>();

        /// <summary>
        /// The registered <see cref="ILokiLogger"/>, exposed as a Serilog logger.
        /// </summary>
        public static ILogger Logger =>
            ServiceCollection.GetRequiredService<ILokiLogger>();

        public static IAuditLokiLogger AuditLogger =>
            ServiceCollection.GetRequiredService<IAuditLokiLogger>();

        public static ILicenseClient LicenseClient =>
            ServiceCollection.GetRequiredService<ILicenseClient>();

        public static ILicenseClientContext LicenseClientContext =>
            ServiceCollection.GetRequiredService<ILicenseClientContext>();

        public static ICrawlerLimitsClient CrawlerLimitsClient =>
            ServiceCollection.GetRequiredService<ICrawlerLimitsClient>();

        public static IConnectionStringBuilder ConnectionStringBuilder =>
            ServiceCollection.GetRequiredService<IConnectionStringBuilder>();
    }
}
