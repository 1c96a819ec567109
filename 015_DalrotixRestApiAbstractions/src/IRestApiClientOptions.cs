/*
 * Read-only contract for configuring a REST API client: transport, base address, serialization,
 * identification, retry, connection limits and default request headers.
 */
using Microsoft.AspNetCore.Http;
using System.Net.Http;
using System.Text.Json;

namespace Dalrotix.RestApi.Abstractions
{
    public interface IRestApiClientOptions
    {
        HttpClient HttpClient { get; }

        System.Uri BaseEndpointAddress { get; }

        JsonSerializerOptions JsonSerializerOptions { get; }

        string UserAgent { get; }

        /// <summary>
        /// Nullable, so an implementation can leave retry settings unset.
        /// </summary>
        int? RetryCount { get; }

        int? MaxConnectionsToServer { get; }

        System.TimeSpan? RetryInterval { get; }

        IHeaderDictionary DefaultHeaders  { get; }
    }
}
