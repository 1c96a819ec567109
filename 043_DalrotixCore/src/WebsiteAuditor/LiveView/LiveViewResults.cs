/*
 * Carries what one live view of a URL returns: screen captures, HTML, request and response
 * headers, and JavaScript, console and log counts. GetLiveView leaves UrlResource,
 * AccessibilityResults and UrlHints unset.
 */
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Axe;
using Dalrotix.Core.Html;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.LiveView
{
	public class LiveViewResults
	{
		public ChromeScreenCaptures ChromeScreenCaptures { get; set; }
		public UrlResource UrlResource { get; set; }
		public HtmlDocument HtmlDocument { get; set; }
		public AxeResult?  AccessibilityResults { get; set; } 
		public List<string> JavascriptErrors { get; set; }
		public UrlSectionHintsResponse UrlHints { get; set; }

		public int JavaScriptErrorCount { get; set; }
		public int ConsoleMessageCount { get; set; }
		public int? LogErrorMessages { get; set; }
		public int? LogWarningMessages { get; set; }
		public int? LogInfoMessages { get; set; }

		public Dictionary<string, string> RequestHeaders { get; set;  }
		public Dictionary<string, string> ResponseHeaders { get; set; }

		/// <summary>
		/// Only the error list and the two header dictionaries start non-null. They start empty,
		/// and the dictionaries use case-sensitive ordinal keys. Every other reference property
		/// starts null.
		/// </summary>
		public LiveViewResults()
		{
			JavascriptErrors = new List<string>();
			ResponseHeaders = new Dictionary<string, string>(StringComparer.Ordinal);
			RequestHeaders = new Dictionary<string, string>(StringComparer.Ordinal);
		}
	}
}
