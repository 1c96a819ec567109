using Microsoft.Extensions.Configuration;
using Dalrotix.Common.Configuration;
using Dalrotix.Core.IO;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using ILogger = Serilog.ILogger;

namespace Dalrotix.WebsiteAuditor.Abstractions.Configuration
{
    public abstract class BaseDalrotixConfigBuilder
    {
        /// <summary>
        /// Static and writable; BuildFromConfigurations copies it into PublicUrl, overriding any
        /// value bound from configuration.
        /// </summary>
        public static string DefaultHostUrl = "http://localhost:10401";

        public DalrotixConfig DalrotixConfig { get; private set; }
        public ApplicationType ApplicationType { get; }
        public IDataDirectories DataDirectories { get; }
        public ILokiLogger Logger { get; }

        private readonly ILogger _logger;

        public BaseDalrotixConfigBuilder(ApplicationType applicationType, IDataDirectories dataDirectories, ILokiLogger logger)
        {
            ApplicationType = applicationType;
            DataDirectories = dataDirectories;
            Logger = logger;
            // The contextual logger tags entries with the concrete subclass type.
            _logger = logger.ForContext(GetType());
        }

        /// <summary>
        /// Every exception is logged and swallowed, so DalrotixConfig can stay null or be only
        /// partly filled; callers must check it.
        /// </summary>
        protected void BuildFromConfigurations()
		{
			try
            {
                // Picks the appsettings.{environment}.json overlay; when the variable is unset,
                // Production is used.
                var environmentType = Environment.GetEnvironmentVariable("Dalrotix__EnvironmentType") ?? "Production";

                // Later sources win: base JSON, then the environment file, then environment
                // variables.
                var configBuilder = new ConfigurationBuilder()
                    .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                    .AddJsonFile($"appsettings.{environmentType}.json", optional: true, reloadOnChange: true);

                // The prefixed provider comes last, so "Dalrotix_" variables take precedence over
                // unprefixed ones.
                configBuilder.AddEnvironmentVariables()
                    .AddEnvironmentVariables(prefix: "Dalrotix_");

                var configuration = configBuilder.Build();

                // Only the "Dalrotix" section is bound; a missing section yields defaults.
                DalrotixConfig = configuration.GetSection("Dalrotix").Get<DalrotixConfig>()
                                 ?? new DalrotixConfig();

                if (DalrotixConfig == null)
                {
                    throw new Exception("Unable to load dalrotix configuration.");
                }

				// Wire FeatureFlags
				var featureFlagsSection = configuration.GetSection("FeatureFlags");
				// FeatureFlags lives outside the "Dalrotix" section, so these are copied over by
				// hand.
				DalrotixConfig.FeatureFlagsApiBaseUrl = featureFlagsSection["BaseUrl"];
				DalrotixConfig.FeatureFlagsApiClientSecret = featureFlagsSection["ClientSecret"];
				// Set ApplicationType and directories from constructor
				DalrotixConfig.ApplicationType = ApplicationType;
				DalrotixConfig.ProgramFilesDirectory = DataDirectories.ApplicationBinDirectory;
				DalrotixConfig.DataDirectories = DataDirectories;

				// Set default values
				DalrotixConfig.UserId = 0;
				// Identity values are reset to zero whatever the configuration held.
				DalrotixConfig.SubscriptionLicenseId = 0;
				DalrotixConfig.PublicUrl = DefaultHostUrl;

                var pubUrl = new Uri(DalrotixConfig.PublicUrl);
                DalrotixConfig.Host = pubUrl.Host;
                DalrotixConfig.Port = pubUrl.Port;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error building Dalrotix configuration for {ApplicationType}", ApplicationType);
            }
        }
    }
}
