/*
 * Possible outcomes of an account registration, with JSON conversion handled by the converter
 * attached below.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.License.Abstractions.Account;

[JsonConverter(typeof(JsonStringEnumMemberConverter<RegistrationResult>))]
public enum RegistrationResult
{
    Failure = 0,
    Success = 1,
    EmailInUse = 2,
    ThrowawayEmail = 3,
}
