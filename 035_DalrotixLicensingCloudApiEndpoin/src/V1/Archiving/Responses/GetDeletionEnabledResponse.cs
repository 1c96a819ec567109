/*
 * Tells a caller whether deletion of archived data is switched on.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Archiving.Responses;

public class GetDeletionEnabledResponse
{
    public bool Enabled { get; set; }
}
