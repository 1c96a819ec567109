/*
 * Exposes two feature checks over HTTP GET. IsEnabledAsync evaluates a named flag through
 * FeatureFlagService against a context built from the current user, the license type and the cloud
 * license UUID, while S3ExportsAsync passes host and license settings to S3ExportsFeature. The
 * license type is read once at construction and shared by both paths.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common;
using Dalrotix.Configuration;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.FeatureManagement;
using Dalrotix.License.Abstractions;

namespace Dalrotix.Core.Api.Internal
{
    /// <summary>
    /// Internal controller for feature flag endpoints.
    /// </summary>
    public sealed class FeaturesController : BaseController
    {
        /// <summary>
        /// Captured in the constructor so both endpoints and the evaluation context use the same
        /// license type for the life of this controller instance.
        /// </summary>
        private readonly LicenseType _licenseType;

        public FeaturesController()
        {
            Settings settings = StaticServiceProvider.Common.SettingsHelper.Settings;
            _licenseType = settings.LicenseType;
        }

        [HttpGet]
        public async Task<bool> IsEnabledAsync(string key, CancellationToken cancellationToken)
        {
            // A null, empty or whitespace-only key answers false without building a context or
            // calling the flag service.
            if (string.IsNullOrWhiteSpace(key))
                return false;

            FeatureEvaluationContext context = BuildEvaluationContext();
            return await FeatureFlagService.IsEnabledAsync(key, context, cancellationToken)
                                           .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns whether S3 exports are available for the caller's host.
        /// </summary>
        [HttpGet]
        public Task<bool> S3ExportsAsync(CancellationToken cancellationToken)
        {
            var config = StaticServiceProvider.Common.DalrotixConfig;
            return S3ExportsFeature.IsEnabledForHostAsync(
                config.IsCloud,
                config.CloudLicenseS3AuditExports,
                _licenseType,
                config.CloudLicenseUuid,
                cancellationToken);
        }

        private FeatureEvaluationContext BuildEvaluationContext()
        {
            var config = StaticServiceProvider.Common.DalrotixConfig;
            var user = GetUser();
            // A UserId of 0 becomes null rather than "0"; other ids are formatted invariantly, so
            // 1234 gives "1234" whatever the server culture.
            return new FeatureEvaluationContext
            {
                UserId = user.UserId == 0
                             ? null
                             : user.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                LicenseType = _licenseType.ToString(),
                CloudLicenseUuid = config.CloudLicenseUuid,
            };
        }
    }
}
