/*
 * Container list with license and running totals. MissingContainers is their difference, so 10
 * licenses with 7 running gives 3.
 */
using System.Collections.Generic;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Monitoring.Responses;

public class CloudContainersResponse
{
    public List<CloudContainerResponse> Containers { get; set; }

    public int TotalLicenses { get; set; }

    public int RunningContainers { get; set; }

    public int MissingContainers => TotalLicenses - RunningContainers;
}
