using Dalrotix.Common.Uris;
using Dalrotix.Robotstxt;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dalrotix.Core.Robots
{
	/// <summary>
	/// Parses one site's robots.txt once and answers allow/deny and sitemap questions for any user
	/// agent. Per-agent views are cached, so this can be shared across crawl threads.
	/// </summary>
	public sealed class RobotsDotText : IRobotsDotText
	{
		/// <summary>
		/// Bodies longer than this are truncated, not rejected; rules after this byte offset are
		/// ignored.
		/// </summary>
		private const int MaxBodyBytes = 512000;

		public RobotsDotText(Uri rootUri, string content, ParsedRobotsOptions options = null)
			: this(rootUri, content, string.IsNullOrEmpty(content) ? null : Encoding.UTF8.GetBytes(content), options) { }

		/// <summary>options is null for standard parsing; staging-site crawls pass
		/// <see cref="StagingSiteOptions"/>.</summary>
		public RobotsDotText(Uri rootUri, string content, ReadOnlySpan<byte> body, ParsedRobotsOptions options = null)
		{
			if (rootUri == null) throw new ArgumentNullException(nameof(rootUri));
			_rootUri = UriHelper.TryCreate(rootUri.Scheme + "://" + rootUri.Authority);
			Content = string.IsNullOrEmpty(content) ? null : content;
			// An empty or null body leaves _parsed null, and then ForAgent returns null and every
			// URL is allowed.
			if (!body.IsEmpty)
			{
				// Cap, don't reject - only the start of an oversized body is parsed.
				_parsed = new ParsedRobots(
					body.Length > MaxBodyBytes ? body.Slice(0, MaxBodyBytes) : body,
					options);
			}
		}

		private readonly Uri _rootUri;
		private readonly ParsedRobots _parsed;
		private IReadOnlyList<string> _sitemaps;

		// Views are keyed by agent token, compared case-insensitively.
		private readonly ConcurrentDictionary<string, RobotsAgentView> _views
			= new ConcurrentDictionary<string, RobotsAgentView>(StringComparer.OrdinalIgnoreCase);
		private BoundView _lastBound;

		public string Content { get; }
		public bool IsVirtual { get; init; }

		/// <summary>
		/// Resolved lazily on first read. A race between threads only computes the same list twice.
		/// </summary>
		public IReadOnlyList<string> Sitemaps => _sitemaps ??= AbsoluteSitemaps(_parsed);

		/// <summary>
		/// Returns the rules that apply to the given user agent, or null when there is no parsed
		/// robots.txt. Views are cached per agent token, and the last user agent string is remembered.
		/// </summary>
		public RobotsAgentView ForAgent(string userAgent, ILogger logger = null)
		{
			if (_parsed == null) return null;
			// Fast path: the same string instance as the last call reuses its view without
			// extracting the token. Reference equality keeps this check cheap, so an equal string
			// held in a different instance takes the slow path.
			var previous = System.Threading.Volatile.Read(ref _lastBound);
			if (previous != null && ReferenceEquals(previous.UserAgent, userAgent)) return previous.View;
			string token = RobotsAgentToken.Extract(userAgent);
			if (!_views.TryGetValue(token, out var view))
			{
				var candidate = Bind(_parsed, token);
				// Only the thread whose add wins logs the warning, so it is written once per
				// token. A thread that loses uses the stored view, so all callers share one
				// instance.
				if (_views.TryAdd(token, candidate)) { view = candidate; WarnIfLegacyWouldHaveMatchedAGroup(userAgent, view, logger); }
				else view = _views[token];
			}
			// The record is replaced as a whole so that readers never see a user agent paired with
			// another agent's view.
			System.Threading.Volatile.Write(ref _lastBound, new BoundView(userAgent, view));
			return view;
		}

		private static RobotsAgentView Bind(ParsedRobots parsed, string token)
		{
			var view = parsed.ForAgent(token);
			// If neither the token nor any fallback token names a group, the first view is kept,
			// and it applies the default group.
			if (view.HasSpecificGroup) return view;
			// Try the fallback tokens in turn so a specific group is still used when one matches.
			foreach (var fallbackToken in RobotsAgentToken.FallbackTokens(token))
			{
				var fallback = parsed.ForAgent(fallbackToken);
				if (fallback.HasSpecificGroup) return fallback;
			}
			// No specific group: the default group's view.
			return view;
		}

		/// <param name="url">A URL (absolute or relative). Its host must match this file's host.</param>
		/// <param name="userAgent">The robot "token". Don't use your browser user agent string.</param>
		/// <param name="ruleUsed">When forbidden, the matching rule - e.g. "/admin" or "/*?action=print".</param>
		public bool IsUrlAllowed(string url, string userAgent, out string ruleUsed)
		{
			ruleUsed = null;
			var view = ForAgent(userAgent);
			// No parsed robots.txt means everything is allowed.
			if (view == null) return true;

			Uri uri = UriHelper.TryCreate(url);
			// A relative URL is resolved against this file's root, so its rules apply to it. On Unix
			// an absolute parse turns "/admin" into file:///admin, so the relative test comes first.
			if (Uri.TryCreate(url, UriKind.Relative, out var relative))
				Uri.TryCreate(_rootUri, relative, out uri);
			// Unparseable URLs and URLs on another authority (host or port) are allowed, because
			// this file's rules do not govern them.
			if (uri == null || !string.Equals(_rootUri.Authority, uri.Authority, StringComparison.Ordinal))
				return true;

			return view.AllowedPath(EscapedPathAndQuery(uri), out ruleUsed);
		}

		// Uri.PathAndQuery, with a leading '/' ensured.
		internal static string EscapedPathAndQuery(Uri uri)
		{
			var pathAndQuery = uri.PathAndQuery;
			// For example, a PathAndQuery of "?q=1" becomes "/?q=1"; the rule matcher expects
			// paths to start with "/".
			return pathAndQuery.Length > 0 && pathAndQuery[0] == '/' ? pathAndQuery : "/" + pathAndQuery;
		}

		static IReadOnlyList<string> AbsoluteSitemaps(ParsedRobots parsed)
		{
			if (parsed == null || parsed.Sitemaps.Count == 0) return Array.Empty<string>();
			var resolved = new List<string>(parsed.Sitemaps.Count);
			foreach (var raw in parsed.Sitemaps)
			{
				if (Uri.TryCreate(raw, UriKind.Absolute, out var uri)
					&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
				{
					resolved.Add(UriHelper.OriginalUrl(uri));
				}
				// Relative values and schemes other than http/https are ignored.
			}
			return resolved;
		}

		/// <summary>
		/// Warns when the view uses the default group although the file names a group contained in
		/// the user agent string. Logs metadata only, not the robots.txt body.
		/// </summary>
		void WarnIfLegacyWouldHaveMatchedAGroup(string userAgent, RobotsAgentView view, ILogger logger)
		{
			var mismatched = GroupOnlyTheLegacyParserApplied(userAgent, view);
			if (mismatched != null)
			{
				(logger ?? Log.Logger).ForContext<RobotsDotText>().Warning(
					"robots.txt for {Host} names no group for user agent {UserAgent}; its rules come from *, not the {Group} group",
					_rootUri.Host, userAgent, mismatched);
			}
		}

		internal string GroupOnlyTheLegacyParserApplied(string userAgent, RobotsAgentView view)
		{
			// No warning is given when a specific group was used, when there is no text to rescan,
			// or when the agent is empty or "*".
			if (view.HasSpecificGroup || Content == null || string.IsNullOrEmpty(userAgent) || userAgent == "*")
				return null;
			// Rescans the text for user-agent lines and returns the first group name, other than
			// "*", that appears as a substring of the full user agent string, ignoring case.
			return UserAgentGroups.Read(Content).FirstContainedIn(userAgent);
		}

		/// <summary>Parsing options for staging-site crawls: root path rules are removed.</summary>
		public static readonly ParsedRobotsOptions StagingSiteOptions
			= new ParsedRobotsOptions { RemoveRootPathRules = true };

		/// <summary>
		/// The last user agent string passed to ForAgent and the view bound to it.
		/// </summary>
		private sealed record BoundView(string UserAgent, RobotsAgentView View);

		/// <summary>
		/// A parse handler that collects only the User-agent values, in file order, and ignores
		/// every other line.
		/// </summary>
		private sealed class UserAgentGroups : IRobotsParseHandler
		{
			readonly List<string> _values = new List<string>();
			public static UserAgentGroups Read(string content)
			{
				var scanner = new UserAgentGroups();
				global::Dalrotix.Robotstxt.RobotsTxt.Parse(Encoding.UTF8.GetBytes(content), scanner);
				return scanner;
			}
			public string FirstContainedIn(string userAgent)
				=> _values.FirstOrDefault(v => v != "*" && userAgent.Contains(v, StringComparison.OrdinalIgnoreCase));
			public void HandleUserAgent(int lineNum, ReadOnlySpan<byte> value) => _values.Add(Encoding.UTF8.GetString(value));
			public void HandleRobotsStart() { }
			public void HandleRobotsEnd() { }
			public void HandleAllow(int lineNum, ReadOnlySpan<byte> value) { }
			public void HandleDisallow(int lineNum, ReadOnlySpan<byte> value) { }
			public void HandleSitemap(int lineNum, ReadOnlySpan<byte> value) { }
			public void HandleUnknownAction(int lineNum, ReadOnlySpan<byte> action, ReadOnlySpan<byte> value) { }
			public void ReportLineMetadata(int lineNum, in LineMetadata metadata) { }
		}
	}
}
