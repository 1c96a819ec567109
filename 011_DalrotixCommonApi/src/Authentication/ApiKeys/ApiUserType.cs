/*
 * Lists the caller categories that the handler and the validator store as text in the UserType
 * claim.
 */
namespace Dalrotix.Common.Api.Authentication.ApiKeys;
public enum ApiUserType
{
    Anonymous,
    User,
    Admin
}
