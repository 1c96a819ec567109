using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Text.Json;

namespace Dalrotix.WebsiteAuditor.Infrastructure
{
	/// <summary>
	/// Relay-only gate. A request to a relay-gated path must carry the relay installation id in the relay proof
	/// header; a request without a matching header, or any request while no installation id is available, is refused.
	/// </summary>
	/// <remarks>
	/// This is registered app-wide in the middleware pipeline, so it only polices the relay-gated control paths and
	/// lets all other traffic through.
	/// </remarks>
	public sealed class RelayProofGuard
	{
		private const string ErrorCode = "forbidden_non_relay_request";
		private const string RelayProofHeader = "X-Dalrotix-Relay";

		private static readonly string[] RelayGatedPaths = { "/mcp" };

		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

		private readonly RequestDelegate _next;
		private readonly IRelayInstallationIdProvider _relayInstallationIdProvider;
		private readonly Serilog.ILogger _logger;

		public RelayProofGuard(
			RequestDelegate next,
			IRelayInstallationIdProvider relayInstallationIdProvider,
			Serilog.ILogger logger)
		{
			this._next = next ?? throw new ArgumentNullException(nameof(next));
			ArgumentNullException.ThrowIfNull(relayInstallationIdProvider);
			ArgumentNullException.ThrowIfNull(logger);
			this._relayInstallationIdProvider = relayInstallationIdProvider;
			this._logger = logger.ForContext("SourceContext", nameof(RelayProofGuard));
		}

		public Task InvokeAsync(HttpContext context)
		{
			ArgumentNullException.ThrowIfNull(context);

			var path = context.Request.Path;
			var gated = false;

			foreach (var gatedPath in RelayGatedPaths)
			{
				if (path.StartsWithSegments(gatedPath, StringComparison.OrdinalIgnoreCase))
				{
					gated = true;
					break;
				}
			}

			if (!gated)
			{
				return this._next(context);
			}

			var expectedId = this._relayInstallationIdProvider.GetRelayInstallationId();
			var providedId = context.Request.Headers[RelayProofHeader].ToString();

			if (string.IsNullOrEmpty(expectedId) || !string.Equals(providedId, expectedId, StringComparison.Ordinal))
			{
				this._logger.Warning(
					"Denied a non-relay request to {Path} from {RemoteIp}",
					context.Request.Path,
					context.Connection.RemoteIpAddress);
				return DenyAsync(context);
			}

			return this._next(context);
		}

		private static Task DenyAsync(HttpContext context)
		{
			context.Response.StatusCode = StatusCodes.Status403Forbidden;
			context.Response.ContentType = "application/problem+json";

			var body = new Dictionary<string, object>(StringComparer.Ordinal)
			{
				["title"] = "Forbidden",
				["status"] = StatusCodes.Status403Forbidden,
				["detail"] = "This endpoint is reachable only through the Dalrotix relay; direct or tunnelled access is not permitted.",
				["error_code"] = ErrorCode,
			};

			return JsonSerializer.SerializeAsync(context.Response.Body, body, JsonOptions, context.RequestAborted);
		}
	}
}
