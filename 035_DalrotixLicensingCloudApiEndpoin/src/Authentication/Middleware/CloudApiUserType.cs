/*
 * Lists the kinds of caller that the cloud API can tell apart when it authenticates a request.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.Authentication.Middleware;

public enum CloudApiUserType
{
    Anonymous, Application
}
