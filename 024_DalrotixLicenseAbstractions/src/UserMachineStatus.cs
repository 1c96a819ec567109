/*
 * Status of a user on a machine, covering logged-out, trial, paid license and cached states, with
 * explicit values from 0 to 19.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.License.Abstractions;

[JsonConverter(typeof(JsonStringEnumMemberConverter<UserMachineStatus>))]
    public enum UserMachineStatus
{
    /// <summary>
    /// None is 0, so an unset field reads as None.
    /// </summary>
    None = 0,

    LoggedOut = 1,

    TrialAvailable = 2,

    TrialValid = 3,

    TrialExpired = 4,

    TrialMachineNotEligible = 5,

    TrialEmailNotEligible = 6,

    LicenseAvailable = 7,

    LicenseValid = 8,

    LicensePastDue = 9,

    LicenseExpired = 10,

    LicensePaymentFailed = 11,
    ProvisionalActivation = 12,
    InvalidLicense = 13,
    Perpetual = 14,
    Use = 15,
    Active = 16,
    Cached = 17,
    ExternalUser = 18,
    Unknown = 19
}
