/*
 * Key-name strings grouped by service; each is a plain const, so the same value can appear under
 * several groups.
 */
namespace Dalrotix.Secrets.HcpVaultSecrets.Constants
{
    public static class SecretNameConstants
    {
        public static class MariaDb
        {
            /// <summary>
            /// MariaDb and MsSql hold the identical string, so these two constants are
            /// interchangeable in value.
            /// </summary>
            public const string ConnectionString = "ConnectionString";
        }

        public static class MsSql
        {
            public const string ConnectionString = "ConnectionString";
        }

        public static class AmazonS3
        {
            public const string SecretKey = "CloudSecretKey";
            public const string AccessKey = "CloudAccessKey";
        }

        public static class DockerApi
        {
            public const string CertificatePassword = "CertificatePassword";
        }

        public static class DockerHub
        {
            /// <summary>
            /// DockerHub and SecurityGuardKeys keys are lower-case, unlike the PascalCase keys in
            /// the other groups, so copy them exactly as written.
            /// </summary>
            public const string Username = "username";
            public const string Password = "password";
            public const string PersonAccessToken = "pat";
        }

        public static class SecurityGuardKeys
        {
            public const string Admin = "admin";
            public const string User = "user";
        }
    }
}
