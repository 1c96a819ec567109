/*
 * Returns the hosts, location, account name, remote path, interval in minutes and on/off flag used
 * for data synchronisation.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Data.Responses;

public class GetDataSynchroniserOptionsResponse
{
    public string? StorageServerHost { get; set; }
    public string? ArchiveServerHost { get; set; }
    public string? Location { get; set; }
    public string? Username { get; set; }
    public string? RemoteDataPath { get; set; }
    public int IntervalMins { get; set; }
    public bool DataSyncEnabled { get; set; }
}
