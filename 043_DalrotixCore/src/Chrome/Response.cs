/*
 * Wraps a PuppeteerSharp response in a mutable record, taking its URL, request id, headers,
 * status, ok flag and status text when constructed.
 */
using System.Collections.Generic;
using System.Net;
using PuppeteerSharp;

namespace Dalrotix.Core.Chrome;

public sealed record Response
{
    public string Url { get; set; }
    public string RequestId { get; set; }
    public Dictionary<string, string> Headers { get; set; }
    public HttpStatusCode Status { get; set; }
    public bool Ok { get; set; }
    public string StatusText { get; set; }
    public string Body { get; set; }

    public ChromeResourceTiming Timing { get; set; }


    /// <summary>
    /// Body and Timing are not set here, so they stay null until a caller assigns them.
    /// </summary>
    public Response(IResponse response)
    {
        RequestId = response.Request.Id;
        Url = response.Url;
        Headers = response.Headers;
        Status = response.Status;
        Ok = response.Ok;
        StatusText = response.StatusText;
    }
}
