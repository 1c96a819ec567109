/*
 * Carries the data synchronisation settings: storage and archive hosts, location, user name and
 * remote data path, all of which may be null, plus the sync interval and an on or off flag.
 */
namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Data.Responses;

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
