/*
 * Carries the outcome of one HTTP call: status, content type, headers, and either a result, raw
 * error text, problem details or an exception, with IsSuccess set by the caller apart from the
 * status.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.RestApi.Abstractions;
using System.Net;
using System.Net.Http.Headers;

namespace Dalrotix.RestApi;

public sealed class RestApiResult<TResult> : IRestApiResult<TResult>
{
    public bool IsSuccess { get; set; }

    public bool IsSuccessStatusCode
    {
        get
        {
            // A null StatusCode, as when the request threw, counts as failure; otherwise 200
            // through 299 inclusive pass, so 204 gives true and 304 false.
            if (StatusCode == null)
            {
                return false;
            }

            return (int)StatusCode >= 200 && (int)StatusCode <= 299;

        }
    }

    public HttpStatusCode? StatusCode { get; set; }
    public TResult Result { get; set; }
    public Exception Exception { get; set; }
    public string Error { get; set; }
    public ProblemDetails Problem { get; set; }
    public string ContentType { get; set; }
    public HttpResponseHeaders Headers { get; set; }
}
