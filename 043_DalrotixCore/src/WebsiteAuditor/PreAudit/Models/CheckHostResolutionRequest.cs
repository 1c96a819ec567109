/*
 * Carries the inputs for a host resolution check: the URL, default Accept-Language and user agent
 * values, whether form login is needed, cookies and custom headers to send, and an optional device
 * type that defaults to null.
 */
using System.Collections.Generic;
using Dalrotix.Core.Electron;
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit.Models
{
	public class CheckHostResolutionRequest
	{
		public string Url
		{
			get; set;
		}

		public string DefaultAcceptLanguage
		{
			get; set;
		}


		public string DefaultUserAgent
		{
			get; set;
		}

		/// <summary>
		/// This flag is read and written through BooleanConverter rather than the default boolean
		/// handling.
		/// </summary>
		[JsonConverter(typeof(BooleanConverter))]
		public bool RequiresFormAuthentication { get; set; }

		public List<ElectronCookie> Cookies
		{
			get; set;
		}

		public List<CustomHeader> CustomHeaders
		{
			get; set;
		}

		public string DeviceType { get; set; } = null;
	}
}
