/*
 * Endpoint and credentials for requesting a list of S3 buckets.
 */
namespace Dalrotix.Core.Api.Requests;

public sealed record GetS3BucketListRequest
{
	public string? Endpoint { get; set; }
	
	public string? AccessKey { get; set;}
    
	public string? SecretKey { get; set; }
}
