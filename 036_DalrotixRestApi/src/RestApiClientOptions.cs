using Microsoft.AspNetCore.Http;
using Dalrotix.RestApi.Abstractions;
using System.Net.Http;
using System.Text.Json;

namespace Dalrotix.RestApi;

public class RestApiClientOptions : IRestApiClientOptions
{
	public HttpClient HttpClient { get; set; }
	public Uri BaseEndpointAddress { get; set; }
	public JsonSerializerOptions JsonSerializerOptions { get; set; }
	public string UserAgent { get; set; }
	public IHeaderDictionary DefaultHeaders { get; set; } = new HeaderDictionary();
	/// <summary>
	/// Null or values of zero or less fall back to the client default of 10 retries.
	/// </summary>
	public int? RetryCount { get; set; } // Number of time to retry a request
	public int? MaxConnectionsToServer { get; set; }
	/// <summary>
	/// Null, zero or negative values fall back to a 500 ms wait between retries.
	/// </summary>
	public TimeSpan? RetryInterval { get; set; } // The time to wait before retrying a request
}
