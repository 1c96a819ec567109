/*
 * The audit_url_get MCP tool looks up one URL of an audit by its crawled address or its hash, and
 * returns all of that URL's recorded columns as one object. Its arguments are built into a
 * GetUrlRequest, which is validated before IUrlService is asked for the data. The result is
 * wrapped in a DataResult. AuditNotFoundException and UrlNotFoundException from the service become
 * MCP errors through McpErrorCatalogue, and any other exception passes through unchanged.
 */
using System.ComponentModel;
using FluentValidation;
using ModelContextProtocol.Server;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Urls.Requests;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Core.Urls;
using Dalrotix.MCP.Diagnostics;
using Dalrotix.MCP.Validation;

namespace Dalrotix.MCP.Tools;

/// <summary>
/// Read-only MCP tools exposing a single crawled URL's data.
/// </summary>
[McpServerToolType]
public sealed class UrlsTools
{
    /// <summary>
    /// Returns every recorded column of one URL in a finished audit.
    /// </summary>
    [McpServerTool(
        Name = "audit_url_get",
        Title = "Get audit URL",
        ReadOnly = true,
        Destructive = false,
        OpenWorld = false,
        Idempotent = true,
        UseStructuredContent = true
    )]
    [Description(
        "Use this when the user asks about one specific URL in a finished audit.\r\n"
            + "Returns the URL's recorded data (status, indexability, titles, links, timings, …) as one object.\r\n"
            + "Give either url (as crawled) or urlHash; find URLs via audit_url_list.\r\n"
            + "Requires auditId from project_audit_list on a finished audit."
    )]
    [RequiresScope(AuthScopes.AuditDataRead)]
    public static DataResult<IReadOnlyDictionary<string, object?>> GetUrl(
        ILogger logger,
        IValidator<GetUrlRequest> validator,
        IUrlService urls,
        [Description(ToolParameterDescriptions.AuditId)] string auditId,
        [Description("The URL exactly as crawled.")] string? url = null,
        [Description("The URL's hash, as an alternative to url.")] string? urlHash = null
    )
    {
        // Reassigning the parameter tags every later log event from this call with UrlsTools as
        // its source context.
        logger = logger.ForContext<UrlsTools>();
        // Only whether url and urlHash were given is logged, not their values.
        logger.Information(
            "audit {WebsiteAuditId} url {HasUrl} url_hash {HasUrlHash}",
            auditId,
            url is not null,
            urlHash is not null
        );

        var request = new GetUrlRequest(auditId, url, urlHash);
        // Validation sits outside the try block, so its failures are never turned into errors by
        // the two catches below.
        McpValidation.Ensure(validator, request);

        try
        {
            return new DataResult<IReadOnlyDictionary<string, object?>>(urls.Get(request));
        }
        catch (global::Dalrotix.Api.Core.Audits.AuditNotFoundException ex)
        {
            throw McpErrorCatalogue.ToMcpException(ex);
        }
        catch (global::Dalrotix.Api.Core.Urls.UrlNotFoundException ex)
        {
            throw McpErrorCatalogue.ToMcpException(ex);
        }
    }
}
