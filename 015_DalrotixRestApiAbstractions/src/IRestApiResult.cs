/*
 * Generic contract for the outcome of a REST call, carrying the typed result with status, error
 * text, exception, problem details and response headers.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Net;
using System.Net.Http.Headers;

namespace Dalrotix.RestApi.Abstractions
{
    public interface IRestApiResult<TResult>
    {
        bool IsSuccess { get; set; }

        /// <summary>
        /// Read-only, unlike the settable IsSuccess flag.
        /// </summary>
        bool IsSuccessStatusCode { get; }

        HttpStatusCode? StatusCode  { get; set; }

        TResult Result { get; set; }

        Exception Exception { get; set; }

        string Error { get; set; }

        ProblemDetails Problem { get; set; }

        string ContentType { get; set; }

        HttpResponseHeaders Headers  { get; set; }
    }
}
