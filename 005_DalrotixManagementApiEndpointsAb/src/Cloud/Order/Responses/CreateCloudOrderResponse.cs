/*
 * Declares no members, so its instances carry no data.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Order.Responses;

public class CreateCloudOrderResponse
{
}
