using System.Collections.Frozen;
using OpenFeature;
using OpenFeature.Constant;
using OpenFeature.Model;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// PlatformConfigured records whether the domain had a usable platform endpoint at registration.
/// </summary>
public sealed record FeatureFlagsState(string Domain, bool PlatformConfigured)
{
    /// <summary>One domain registration — the initializer's unit of binding.</summary>
    internal sealed record Registration(string Domain);
}
