using Microsoft.AspNetCore.Http;
using Dalrotix.Core.Networking.ProxyCheck;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Serilog;
using System.Collections.Generic;
using System.Text.Json;

namespace Dalrotix.WebsiteAuditor.Infrastructure
{
	/// <summary>
	/// Egress-IP gate for relayed control requests. A relayed request carries the originating caller's IP in
	/// <see cref="ClientIpHeader" />; that header is compared against the IP the licence is pinned to. A request without
	/// the header passes through unchecked.
	///
	/// The header is compared first against the cached <see cref="DalrotixConfig.PublicIpAddress" />, and only on a
	/// mismatch against a freshly resolved egress IP, re-queried at most once per <see cref="RefetchThrottle" /> (the
	/// stored value is updated when a fresh IP is resolved). A header that matches neither denies the request.
	/// </summary>
	/// <remarks>
	/// This is registered app-wide in the middleware pipeline, so it only polices the relay-gated control paths (the MCP
	/// endpoint) while letting all other traffic through — the same pattern <see cref="RelayProofGuard" /> uses.
	/// </remarks>
	public sealed class RelayClientIpGuard
	{
		private const string ErrorCode = "forbidden_ip_mismatch";
		private const string ClientIpHeader = "X-Dalrotix-Client-IP";
		private const string McpPath = "/mcp";
		private static readonly TimeSpan RefetchThrottle = TimeSpan.FromSeconds(30);

		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

		private readonly RequestDelegate _next;
		private readonly DalrotixConfig _dalrotixConfig;

		private readonly IEgressIpResolver _egressIpResolver;

		private readonly Serilog.ILogger _logger;

		private long _lastRefetchTicks = DateTimeOffset.MinValue.UtcTicks;

		public RelayClientIpGuard(RequestDelegate next, DalrotixConfig dalrotixConfig, IEgressIpResolver egressIpResolver, Serilog.ILogger logger)
		{
			this._next = next ?? throw new ArgumentNullException(nameof(next));
			ArgumentNullException.ThrowIfNull(dalrotixConfig);
			ArgumentNullException.ThrowIfNull(egressIpResolver);
			ArgumentNullException.ThrowIfNull(logger);
			this._dalrotixConfig = dalrotixConfig;
			this._egressIpResolver = egressIpResolver;
			this._logger = logger.ForContext("SourceContext", nameof(RelayClientIpGuard));
		}

		public async Task InvokeAsync(HttpContext context)
		{
			ArgumentNullException.ThrowIfNull(context);

			// Only the relay-gated control endpoints are policed; everything else passes straight through to the next middleware.
			if (!context.Request.Path.StartsWithSegments(McpPath, StringComparison.OrdinalIgnoreCase))
			{
				await this._next(context).ConfigureAwait(false);
				return;
			}

			var clientIp = context.Request.Headers[ClientIpHeader].ToString();

			// Nothing to check when the request carries no caller IP.
			if (string.IsNullOrEmpty(clientIp))
			{
				await this._next(context).ConfigureAwait(false);
				return;
			}

			// Fast path: the relayed caller IP is the cached egress IP, so no lookup is needed.
			if (Matches(clientIp, this._dalrotixConfig.PublicIpAddress))
			{
				await this._next(context).ConfigureAwait(false);
				return;
			}

			// Slow path: only when the cached IP does not match — fetch a fresh egress IP (throttled) and compare against that.
			var refetchedIp = await RefetchEgressIpAsync().ConfigureAwait(false);

			if (Matches(clientIp, refetchedIp))
			{
				await this._next(context).ConfigureAwait(false);
				return;
			}

			this._logger.Warning(
				"Denied a request to {Path} from off-network caller {ClientIp} (machine egress {EgressIp})",
				context.Request.Path,
				clientIp,
				refetchedIp ?? this._dalrotixConfig.PublicIpAddress);
			await DenyAsync(context).ConfigureAwait(false);
		}

		private static bool Matches(string clientIp, string? egressIp) =>
			!string.IsNullOrEmpty(egressIp) && string.Equals(clientIp, egressIp, StringComparison.OrdinalIgnoreCase);

		private async Task<string?> RefetchEgressIpAsync()
		{
			var nowTicks = DateTimeOffset.UtcNow.UtcTicks;
			var last = Interlocked.Read(ref this._lastRefetchTicks);

			if (nowTicks - last < RefetchThrottle.Ticks)
			{
				return this._dalrotixConfig.PublicIpAddress;
			}

			Interlocked.Exchange(ref this._lastRefetchTicks, nowTicks);

			var refreshed = await this._egressIpResolver.GetIpAddressAsync().ConfigureAwait(false);

			if (!string.IsNullOrEmpty(refreshed))
			{
				this._dalrotixConfig.PublicIpAddress = refreshed;
			}

			return refreshed ?? this._dalrotixConfig.PublicIpAddress;
		}

		private static Task DenyAsync(HttpContext context)
		{
			context.Response.StatusCode = StatusCodes.Status403Forbidden;
			context.Response.ContentType = "application/problem+json";

			var body = new Dictionary<string, object>(StringComparer.Ordinal)
			{
				["title"] = "Forbidden",
				["status"] = StatusCodes.Status403Forbidden,
				["detail"] = "This Dalrotix licence is tied to its machine's network; the request originated from a different network.",
				["error_code"] = ErrorCode,
			};

			return JsonSerializer.SerializeAsync(context.Response.Body, body, JsonOptions, context.RequestAborted);
		}
	}
}
