/*
 * Pairs a URL with the cookies to save for its form authentication.
 */
using System.Collections.Generic;
using Dalrotix.Core.Electron;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit.Models
{
	public class SaveFormsAuthenticationCookiesRequest
	{
		public string Url
		{
			get; set;
		}

		public List<ElectronCookie> Cookies
		{
			get; set;
		}
	}
}
