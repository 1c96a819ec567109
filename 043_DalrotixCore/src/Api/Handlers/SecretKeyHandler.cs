/*
 * Decides whether a request meets SecretKeyRequirement, using one of two modes chosen by IsCloud.
 * Desktop mode accepts an authenticated user or a path on the pre-login allow-list. Cloud mode
 * first requires at least one configured server key. It then accepts an authenticated user, or a
 * secret key from the query string or header that matches the licence UUID, a requirement key or a
 * server key. Desktop denials are logged through a static, lock-guarded set shared by every
 * handler instance, so each path warns once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Serilog;

namespace Dalrotix.Core.Api.Handlers
{
	public class SecretKeyHandler : AuthorizationHandler<SecretKeyRequirement>
	{
		private readonly DalrotixConfig _dalrotixConfig;
		private readonly ILogger _logger;

		public SecretKeyHandler(DalrotixConfig dalrotixConfig, ILogger logger)
		{
			_dalrotixConfig = dalrotixConfig;
			_logger = logger.ForContext(GetType());
		}

		protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, SecretKeyRequirement requirement)
		{
			SucceedRequirementIfApiKeyPresentAndValid(context, requirement);
			return Task.CompletedTask;
		}

		private void SucceedRequirementIfApiKeyPresentAndValid(AuthorizationHandlerContext context, SecretKeyRequirement requirement)
		{
			// The desktop branch returns before settings are read, so desktop mode never depends
			// on ServerKeys.
			if (_dalrotixConfig.IsCloud is false)
			{
				AuthoriseDesktopRequest(context, requirement);
				return;
			}

			var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
			var cloudPath = context.Resource is HttpContext cloudPathContext
				? cloudPathContext.Request.Path.Value
				: null;
			// This runs before the identity and key checks, so an empty ServerKeys list fails
			// every cloud request, even authenticated ones or ones sending the licence UUID.
			if (settings.ServerKeys.Count == 0)
			{
				_logger.Error("Cloud authentication failed: no secret keys are configured for {Path}", cloudPath);
				context.Fail(new AuthorizationFailureReason(this, "No secret keys defined."));
				return;
			}

			// If the resource is not an HttpContext, the cloud path neither succeeds nor fails
			// here.
			if (context.Resource is HttpContext httpContext)
			{
				if (httpContext.User.Identity != null && httpContext.User.Identity.IsAuthenticated)
				{
					context.Succeed(requirement);
					return;
				}

				try
				{
					// The query string wins, and the header is read only when the query value is
					// missing or empty.
					var secretKey = httpContext.Request.GetQueryString("SecretKey");
					if (string.IsNullOrEmpty(secretKey))
					{
						secretKey = httpContext.Request.Headers["SecretKey"].FirstOrDefault();
					}

					if (!string.IsNullOrEmpty(secretKey))
					{
						// The three sources are tried in order, and the first exact ordinal match
						// succeeds, so "abc" does not match "ABC".
						if (secretKey.Equals(_dalrotixConfig.CloudLicenseUuid, System.StringComparison.Ordinal))
						{
							context.Succeed(requirement);
							return;
						}

						if (requirement.SecretKeys.Any(requiredApiKey => secretKey.Equals(requiredApiKey, System.StringComparison.Ordinal)))
						{
							context.Succeed(requirement);
							return;
						}

						if (settings.ServerKeys.Any(server => secretKey.Equals(server.Key, System.StringComparison.Ordinal)))
						{
							context.Succeed(requirement);
							return;
						}
					}
				}
				catch (System.Exception ex)
				{
					_logger.Error(ex, "Failed to read the secret key from the query string or headers for {Path}", httpContext.Request.Path.Value);
				}

				// Reached when no key was sent, none matched, or reading threw.
				context.Fail(new AuthorizationFailureReason(this, "Invalid secret key"));
			}
		}

		/// <summary>
		/// The desktop app must prove a session. A request without a valid bearer token is
		/// accepted only when it targets the handful of pre-login endpoints — everything else
		/// is refused.
		/// </summary>
		private void AuthoriseDesktopRequest(AuthorizationHandlerContext context, SecretKeyRequirement requirement)
		{
			if (context.Resource is not HttpContext httpContext)
			{
				_logger.Warning("Desktop authorisation denied: the authorisation resource carried no HTTP context");
				context.Fail(new AuthorizationFailureReason(this, "No HTTP context to authorise"));
				return;
			}

			// The property pattern is also false when Identity is null.
			if (httpContext.User.Identity is { IsAuthenticated: true })
			{
				context.Succeed(requirement);
				return;
			}

			var path = httpContext.Request.Path;
			if (DesktopPreLoginEndpoints.Allows(path))
			{
				context.Succeed(requirement);
				return;
			}

			LogDenial(path);
			context.Fail(new AuthorizationFailureReason(this, "Desktop requests must present a valid bearer token"));
		}

		// Only the first denial per path is logged at Warning. Repeats drop to Debug, and the
		// set is capped so it cannot grow without bound.
		private const int MaxReportedDenialPaths = 128;

		private static readonly HashSet<string> ReportedDenialPaths = new(System.StringComparer.OrdinalIgnoreCase);
		private static readonly System.Threading.Lock ReportedDenialPathsLock = new();

		private void LogDenial(Microsoft.AspNetCore.Http.PathString path)
		{
			// A null path is stored as an empty string so it can still be recorded.
			var value = path.Value ?? string.Empty;

			bool firstTime;
			using (ReportedDenialPathsLock.EnterScope())
			{
				// Because of the short-circuit, the set never grows past 128 entries. Add returns
				// false for a path already seen, compared case-insensitively. Once 128 distinct
				// paths are stored, a new 129th path also logs at Debug.
				firstTime = ReportedDenialPaths.Count < MaxReportedDenialPaths
					&& ReportedDenialPaths.Add(value);
			}

			if (firstTime)
			{
				_logger.Warning(
					"Desktop authorisation denied for {Path}: no valid bearer token, and the path is not on the pre-login allow-list. If a Dalrotix screen has to reach this endpoint before sign-in, add the path to DesktopPreLoginEndpoints. Further denials for this path are logged at Debug",
					value);
			}
			else
			{
				_logger.Debug("Desktop authorisation denied for {Path}", value);
			}
		}

		/// <summary>Test seam: clears the record of already-reported denial paths.</summary>
		internal static void ResetReportedDenialPathsForTests()
		{
			using (ReportedDenialPathsLock.EnterScope())
			{
				// Clears under the same lock the logging path uses.
				ReportedDenialPaths.Clear();
			}
		}
	}
}
