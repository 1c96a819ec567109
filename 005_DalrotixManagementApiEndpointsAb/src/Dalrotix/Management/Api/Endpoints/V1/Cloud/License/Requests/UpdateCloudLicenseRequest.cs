/*
 * Contains no members, so the request holds no values.
 */
namespace Dalrotix.Management.Api.Endpoints.V1.Cloud.License.Requests;

public sealed class UpdateCloudLicenseRequest
{
}
