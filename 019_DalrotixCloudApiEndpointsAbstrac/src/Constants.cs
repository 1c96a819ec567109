/*
 * Holds the shared constants used across the endpoints: the logging context key, header and scheme
 * names for cloud license authentication, required and maximum lengths, and the validation error
 * texts for license UUIDs, data ids and users. The constants are grouped in nested static classes,
 * so callers reach them by path, such as Constants.Configuration.Authentication.SchemeName.
 * Several error texts repeat a length number inside their wording rather than reading it from the
 * numeric constant.
 */
namespace Dalrotix.Cloud.Api.Endpoints.Abstractions;

public static class Constants
{
    /// <summary>
    /// Serilog object collector key.
    /// </summary>
    public const string LoggerSourceContext = "SourceContext";
    
    public static class Configuration
    {
        public const string CloudLicenseUuidName = "CloudLicenseUuid";
        /// <summary>
        /// Holds the same value as the license UUID name and as the header name under
        /// Authentication, so if one is renamed the others must be checked too.
        /// </summary>
        public const string CloudLicenseUuidHeaderName = "CloudLicenseUuid";
        public const string CloudLicenseDomainNameHeaderName = "DomainName";
        /// <summary>
        /// The number 32 is also written literally into CloudLicenseUuidInvalidLength, so that
        /// message must be edited whenever this value changes.
        /// </summary>
        public const int CloudLicenseUuidRequiredLength = 32;
        
        public static class Authentication
        {
            public const string SchemeName = "CloudLicenseUuid";
            /// <summary>
            /// The claim user type value here is CloudInstance, which is not one of the names in
            /// CloudApiUserType.
            /// </summary>
            public const string CloudLicenseClaimUserTypeName = "CloudInstance"; 
            public const string CloudLicenseUuidHeaderName = "CloudLicenseUuid";
        }
        
        public static class Errors
        {
            public const string CloudLicenseUuidRequired = "CloudLicenseUuid is required.";
            public const string CloudLicenseUuidInvalidLength = "CloudLicenseUuid must be 32 characters.";
        }
    }

    public static class Data
    {
        public static class Errors
        {
            public const string IdRequired = $"Id is required.";
        }
    }

    public static class Users
    {
        /// <summary>
        /// The 50 used by the first and last name limits also appears literally in their
        /// InvalidLength messages below.
        /// </summary>
        public const int FirstNameMaxLength = 50;
        public const int LastNameMaxLength = 50;
        public const int TeamMaxLength = 50;
        /// <summary>
        /// The number 32 is also written into UserUuidInvalidLength, so the two change together.
        /// </summary>
        public const int UserUuidRequiredLength = 32;
        /// <summary>
        /// The number 8 also appears literally in PasswordTooShort.
        /// </summary>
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
            public const string CloudLicenseUuidRequired = "CloudLicenseUuid is required.";
            public const string PasswordRequired = "A valid password is required.";
            public const string PasswordTooShort = "Password must be greater than 8 characters.";
            public const string SessionIdRequired = "Session Id is required.";
            public const string CloudLicenseExpired = "Cloud License has expired.";
        }
    }
}
