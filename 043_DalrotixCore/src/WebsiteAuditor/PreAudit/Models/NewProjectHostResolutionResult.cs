/*
 * Describes the outcome of resolving a new project's host: validity, HTTP status and redirect,
 * firewall and login protection findings, page title, meta description and H1, diagnostic headers,
 * and an optional screen capture. Both enums are serialized through
 * JsonEnumToStringMemberConverter instead of the default handling.
 */
using System.Collections.Generic;
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit.Models
{
	/// <summary>
	/// The capture defaults to desktop, jpeg and an empty image string until it is filled.
	/// </summary>
	public sealed class NewProjectScreenCaptureResult
	{
		public string DeviceType { get; set; } = "desktop";
		public string Base64Image { get; set; } = string.Empty;
		public string ImageFormat { get; set; } = "jpeg";
	}

	public sealed class NewProjectHostResolutionResult
	{
		public bool IsValid { get; set; }

		[JsonConverter(typeof(JsonEnumToStringMemberConverter<HostResolutionOutcome>))]
		public HostResolutionOutcome Outcome { get; set; }

		public int HttpStatus { get; set; }
		public string NavigationError { get; set; }
		public string HttpDescription { get; set; } = string.Empty;
		public string RedirectedUrl { get; set; }

		public bool IsWebFirewall { get; set; }
		public string WebFirewall { get; set; }
		public bool BlockedByWaf { get; set; }

		public bool RequiresCookies { get; set; }
		public bool IsLoginProtected { get; set; }

		[JsonConverter(typeof(JsonEnumToStringMemberConverter<LoginProtectionType>))]
		public LoginProtectionType LoginProtectionType { get; set; }

		public string PageTitle { get; set; }
		public string MetaDescription { get; set; }
		public string H1 { get; set; }

		/// <summary>
		/// Header names compare ignoring case, so "Server" and "server" share one entry and lookups
		/// match either spelling.
		/// </summary>
		public Dictionary<string, string> DiagnosticHeaders { get; set; } =
			new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

		public NewProjectScreenCaptureResult ScreenCapture { get; set; }
	}
}
