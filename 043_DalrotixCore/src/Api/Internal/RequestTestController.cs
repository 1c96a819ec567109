/*
 * Renders the incoming request's headers as an HTML table on an anonymous endpoint, building the
 * page in a pooled StringBuilder.
 */
using System;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Utilities;

namespace Dalrotix.Core.Api.Internal;

public sealed class RequestTestController : BaseController
{
    public RequestTestController()
    {
        Logger = Logger.ForContext(GetType());
    }

    [HttpGet]
    [AllowAnonymous]
    public IActionResult HttpRequestDetails()
    {
        // The builder goes back to the pool in the finally block on every path, including after
        // the successful return.
        var sb = ObjectPools.StringBuilderPool.Get();
        try
        {
            sb.Append("<!DOCTYPE html>");
            sb.Append("<html>");
            sb.Append("<head>");
            sb.Append("<title>HTTP Request Details</title>");
            sb.Append("<style>* { font-size:14px; font-family: arial, sans-serif; }</style>");
            sb.Append("</head>");
            sb.Append("<body>");
            sb.Append("<h1>HTTP Request Details</h1>");
            sb.Append("<h2>HTTP Headers</h2>");
            sb.Append("<table>");
            sb.Append("<thead>");
            sb.Append("<tr>");
            sb.Append("<th>Name</th><th>Value</th>");
            sb.Append("</tr>");
            sb.Append("</thead>");
            sb.Append("<tbody>");

            foreach (var header in Request.Headers)
            {
                sb.Append("<tr>");
                // Keys and values are HTML-encoded so header content shows as text; a multi-valued
                // header is joined into one string.
                sb.Append($"<td>{WebUtility.HtmlEncode(header.Key)}</td><td>{WebUtility.HtmlEncode(header.Value.ToString())}</td>");
                sb.Append("</tr>");
            }

            sb.Append("</tbody>");
            sb.Append("</table>");
            sb.Append("</body>");
            sb.Append("</html>");

            return HtmlResult(sb.ToString());
        }
        catch (Exception ex)
        {
            // Failures are logged with the request path, and the method falls through to a plain
            // "Error" page instead of throwing.
            Logger.Error(ex, "Error while building http request details for Path {Path}", Request.Path.Value);
        }
        finally
        {
            ObjectPools.Return(sb);
        }

        return HtmlResult("Error");
    }
}
