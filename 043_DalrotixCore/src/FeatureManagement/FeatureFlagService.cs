using OpenFeature.Model;
using Serilog;

namespace Dalrotix.Core.FeatureManagement;

public sealed class FeatureFlagService
{
    private static readonly ILogger Log = Serilog.Log.ForContext<FeatureFlagService>();

    /// <summary>
    /// Resolves a boolean flag for the supplied evaluation context. Cancellation surfaces as a caller
    /// exit; provider failures fall back to off so an outage can't fail a feature path.
    /// </summary>
    public static async Task<bool> IsEnabledAsync(string key, FeatureEvaluationContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A blank key reads as off without touching the provider.
        if(string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        try
        {
            await FeatureProviderBootstrap.EnsureInitializedAsync().ConfigureAwait(false);
            var client = global::OpenFeature.Api.Instance.GetClient(FeatureProviderBootstrap.Domain);
            return await client.GetBooleanValueAsync(key, false, BuildContext(context), cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch(OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch(Exception exception)
        {
            Log.Warning(exception, "Failed to resolve {FlagKey}; defaulting to off", key);
            return false;
        }
    }

    internal static global::OpenFeature.Model.EvaluationContext BuildContext(FeatureEvaluationContext context)
    {
        var builder = global::OpenFeature.Model.EvaluationContext.Builder();

        // Without a user id no targeting key is set.
        if (!string.IsNullOrEmpty(context.UserId))
        {
            builder.SetTargetingKey(context.UserId);
        }

        builder.Set("licenseType", context.LicenseType ?? string.Empty);
        builder.Set("cloudLicenseUuid", context.CloudLicenseUuid ?? string.Empty);

        return builder.Build();
    }
}
