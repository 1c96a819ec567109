/*
 * Fixed identifier strings grouped by engine and environment, so callers write names such as
 * AppNameConstants.MsSqlStaging.JobsDatabase instead of raw literals. Every member is const, so
 * its value is copied into calling assemblies at compile time, and changing one means rebuilding
 * those callers too.
 */
namespace Dalrotix.Secrets.HcpVaultSecrets.Constants
{
    public static class AppNameConstants
    {
        /// <summary>
        /// Within the database groups, the staging and production names differ only in their final
        /// environment suffix.
        /// </summary>
        public static class MariaDbStaging
        {
            public const string JobsDatabase = "mariadb-dalrotix-jobs-staging";
            public const string DevOpsDatabase = "mariadb-dalrotix-devops-staging";
            public const string McpControlPlaneDatabase = "mariadb-dalrotix-mcp-staging";
        }
        public static class MariaDbProduction
        {
            public const string JobsDatabase = "mariadb-dalrotix-jobs-production";
            public const string McpControlPlaneDatabase = "mariadb-dalrotix-mcp-production";
        }

        public static class MsSqlStaging
        {
            public const string LicenseDatabase = "mssql-dalrotix-license-staging";
            public const string JobsDatabase = "mssql-dalrotix-jobs-staging";
        }

        public static class MsSqlProduction
        {
            public const string LicenseDatabase = "mssql-dalrotix-license-production";
            public const string JobsDatabase = "mssql-dalrotix-jobs-production";
        }

        /// <summary>
        /// The Amazon, Docker and SecurityGuardKeys values carry no environment suffix.
        /// </summary>
        public static class Amazon
        {
            public const string AwsS3 = "amazon-s3";
        }

        public static class Docker
        {
            public const string DockerHub = "docker-hub";
            public const string DockerApi = "docker";
        }

        public static class SecurityGuardKeys
        {
            public const string Name = "security-guard-keys";
        }
    }
}
