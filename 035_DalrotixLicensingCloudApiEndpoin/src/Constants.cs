/*
 * Holds shared names, lengths and message texts as compile-time constants, so request validation,
 * authentication and logging all use the same values. Several constants are built from others, so
 * changing one value at its source also changes the values derived from it.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions;

public static class Constants
{
    public const string LoggerSourceContext = "SourceContext";

    public static class Configuration
    {
        /// <summary>
        /// Both the setting name and the header name hold the same text, "CloudLicenseUuid".
        /// </summary>
        public const string CloudLicenseUuidName = "CloudLicenseUuid";
        public const string CloudLicenseUuidHeaderName = "CloudLicenseUuid";
        public const string CloudLicenseDomainNameHeaderName = "DomainName";
        /// <summary>
        /// Identifiers must be exactly this length, not at most this length. The InvalidLength
        /// messages write 32 as literal text, so they need the same edit if this value changes.
        /// </summary>
        public const int CloudLicenseUuidRequiredLength = 32;

        public static class Authentication
        {
            /// <summary>
            /// The scheme name reuses the license identifier name. The header constant below refers
            /// to the outer Configuration value, so both places always agree.
            /// </summary>
            public const string SchemeName = CloudLicenseUuidName;
            public const string CloudLicenseClaimUserTypeName = "CloudInstance";
            public const string CloudLicenseUuidHeaderName = Configuration.CloudLicenseUuidHeaderName;
        }

        public static class Errors
        {
            /// <summary>
            /// The interpolated strings use only constants, which lets them stay const.
            /// </summary>
            public const string CloudLicenseUuidRequired = $"{Configuration.CloudLicenseUuidName} is required.";

            public const string CloudLicenseUuidInvalidLength =
                $"{Configuration.CloudLicenseUuidName} must be 32 characters.";
        }
    }

    public static class Data
    {
        public static class Errors
        {
            public const string IdRequired = "Id is required.";
        }
    }

    public static class Users
    {
        public const int FirstNameMaxLength = 50;
        public const int LastNameMaxLength = 50;
        public const int TeamMaxLength = 50;
        /// <summary>
        /// The user identifier length follows the license identifier length, so both change
        /// together.
        /// </summary>
        public const int UserUuidRequiredLength = Configuration.CloudLicenseUuidRequiredLength;
        public const int PasswordMinLength = 8;

        public static class Errors
        {
            public const string UserIdRequired = "User id is required.";
            public const string IdRequired = "Id is required.";
            public const string UserUuidRequired = "Uuid is required.";
            public const string UserUuidInvalidLength = "Uuid must be 32 characters.";
            public const string EmailRequired = "Email is required.";
            public const string ValidEmailRequired = "A valid email address is required.";
            public const string FirstNameRequired = "First Name is required.";
            public const string FirstNameInvalidLength = "First Name must not exceed 50 characters.";
            public const string LastNameRequired = "Last Name is required.";
            public const string LastNameInvalidLength = "Last Name must not exceed 50 characters.";
            public const string CloudLicenseUuidRequired = $"{Configuration.CloudLicenseUuidName} is required.";
            public const string PasswordRequired = "A valid password is required.";
            /// <summary>
            /// PasswordMinLength is 8, but this text says "greater than 8", so it must be kept in
            /// step with whatever rule applies the limit.
            /// </summary>
            public const string PasswordTooShort = "Password must be greater than 8 characters.";
            public const string SessionIdRequired = "Session Id is required.";
            public const string CloudLicenseExpired = "Cloud License has expired.";
        }
    }
}
