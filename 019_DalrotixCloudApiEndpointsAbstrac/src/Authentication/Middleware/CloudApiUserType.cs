/*
 * Gives the two caller kinds, anonymous and application, the fixed numbers 0 and 1.
 */
namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.Authentication.Middleware;

public enum CloudApiUserType
{
    Anonymous = 0,
    Application = 1
}
