using OpenFeature;

namespace Dalrotix.Core.FeatureManagement;

/// <summary>
/// Hook for installations to swap the always-off default for a remote provider.
/// Configure before the first flag read; the provider is installed at that first read.
/// </summary>
public static class RemoteFeatureProviderRegistration
{
    /// <summary>
    /// Takes effect only if called before the first flag read; later calls are logged and ignored.
    /// </summary>
    public static void Configure(Func<FeatureProvider> factory) => FeatureProviderBootstrap.ConfigureRemoteProvider(factory);
}
