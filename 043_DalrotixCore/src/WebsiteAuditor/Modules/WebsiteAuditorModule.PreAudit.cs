/*
 * Handles a form post that checks a site URL before an audit is created or reused, and always
 * answers with a CheckUrlResponse serialized as JSON. Form fields are gathered into a
 * WebRequesterConfig and the subscription licence is resolved. PreAuditChecker.Analyze then probes
 * the URL. Only on a 200 status is an audit attached: the synced audit named by websiteAuditId, or
 * a new empty one. The effective headers, name and final URL are then copied onto it.
 */
using Nancy;
using Newtonsoft.Json;
using Serilog;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Licensing;
using Dalrotix.Core.Data;
using Dalrotix.Core.Http;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Core.WebsiteAuditor.Queries;
using System;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
	internal partial class WebsiteAuditorModule : BaseModule
	{
		private Response PreAudit(dynamic o)
		{
			CheckUrlResponse checkUrlResponse = new CheckUrlResponse();
			checkUrlResponse.PreAuditResults = new PreAuditResults();
			try
			{
				string url = Request.Form.url.ToString();
				string name = Request.Form.name.ToString();
				string acceptLanguage = Request.Form.defaultAcceptLanguage.ToString();
				string userAgentString = Request.Form.defaultUserAgent.ToString();
				// The event is recorded before the URL is parsed, so it is logged even when
				// parsing later throws and the catch block runs.
				Application.AddUserEvent("Created Project");
				Uri uri = UriUtilities.Create(url);
				WebRequesterConfig settings = WebRequesterConfig.Create(_application.Settings);
				settings.HttpUsername = Request.Form.httpUsername.ToString();
				settings.HttpPassword = Request.Form.httpPassword.ToString();
				// The auth type is only overwritten when the form supplies it; otherwise the value
				// from WebRequesterConfig.Create is kept.
				dynamic httpAuthType = Request.Form.httpAuthType;
				if (httpAuthType != null)
				{
					settings.HttpAuthType = (HttpAuthType)(int)httpAuthType;
				}
				// Authentication is enabled only when both are non-empty; a username with an empty
				// password leaves it disabled.
				settings.IsHttpAuthenticationEnabled = (settings.HttpUsername.IsNotNullOrEmpty() && settings.HttpPassword.IsNotNullOrEmpty());
				bool crawlOutsideFolder = (bool)Request.Form.crawlOutsideFolder;
				bool enableCookies = (bool)Request.Form.requiresCookies;
				bool requiresFormAuthentication = (bool)Request.Form.requiresFormAuthentication;
				ILicenseClient service = IoC.Resolve<ILicenseClient>();
				// The licence is stored on the module, then used for the host check and passed to
				// PreAuditChecker.
				License = service.GetSubscriptionLicense();
				// Any host containing "dalrotix.com", including subdomains or longer names that
				// merely contain it, is refused unless the licence is EnterprisePartner.
				if (License.Type != LicenseType.EnterprisePartner && uri.Host.IndexOf("dalrotix.com", StringComparison.OrdinalIgnoreCase) > -1)
				{
					checkUrlResponse.PreAuditResults = new PreAuditResults();
					checkUrlResponse.PreAuditResults.Status = "Error";
					checkUrlResponse.PreAuditResults.Message = "This site cannot be audited, it is a restricted URL!";
				}
				else
				{
					int num = (int)Request.Form.websiteAuditId;
					WebsiteAudit websiteAudit = null;
					// An id of 0 or less means a new project; a positive id that finds no synced
					// audit also yields null, so the response falls back to a new empty audit
					// below.
					if (num > 0)
					{
						websiteAudit = new WebsiteAuditManager(_application, MainDatabaseSession, Logger).GetSyncedWebsiteAudit(num)?.WebsiteAudit;
					}
					// Form values override the configured defaults only when non-empty, and these
					// effective values are reused for the audit settings.
					string text = acceptLanguage.IsNotNullOrEmpty() ? acceptLanguage : settings.AcceptLanguage;
					string text2 = userAgentString.IsNotNullOrEmpty() ? userAgentString : settings.UserAgentString;
					settings.UserAgentString = text2;
					settings.AcceptLanguage = text;
					settings.EnableCookies = enableCookies;
					PreAuditChecker preAuditChecker = new PreAuditChecker(_application, Logger, License, uri, crawlOutsideFolder, settings, MainDatabaseSession);
					checkUrlResponse.PreAuditResults = preAuditChecker.Analyze(websiteAudit);
					if (checkUrlResponse.PreAuditResults.StatusCode == 200)
					{
						if (num > 0)
						{
							checkUrlResponse.WebsiteAudit = websiteAudit;
						}
						if (checkUrlResponse.WebsiteAudit == null)
						{
							checkUrlResponse.WebsiteAudit = CreateEmptyWebsiteAudit();
							checkUrlResponse.WebsiteAudit.Settings.UserAgentString = text2;
							checkUrlResponse.WebsiteAudit.Settings.AcceptLanguage = text;
						}
						else
						{
							// Lite defaults are applied before the headers are set, so the form's
							// user agent and accept language are not reset by them.
							if (_licenseClient.GetSubscriptionLicense().Type == LicenseType.Lite)
							{
								checkUrlResponse.WebsiteAudit.Settings.SetLiteDefaults();
							}
							checkUrlResponse.WebsiteAudit.Settings.UserAgentString = text2;
							checkUrlResponse.WebsiteAudit.Settings.AcceptLanguage = text;
							UpdateDefaultWebsiteAuditSettings(checkUrlResponse.WebsiteAudit);
							// An existing audit whose settings lack a URL takes the whole settings
							// object from its latest crawl. This replaces the header values just
							// assigned, and the result is re-serialized and saved.
							if (checkUrlResponse.WebsiteAudit.Settings.Url.IsNullOrEmpty())
							{
								WebsiteAuditCrawl websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(checkUrlResponse.WebsiteAudit.LatestWebsiteAuditCrawlId));
								checkUrlResponse.WebsiteAudit.Settings = websiteAuditCrawl.Settings;
								checkUrlResponse.WebsiteAudit.SerializedSettings = JsonConvert.SerializeObject(checkUrlResponse.WebsiteAudit.Settings);
								MainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(checkUrlResponse.WebsiteAudit));
							}
						}
						// Only unsaved audits (Id 0) get a rendering timeout: 5 when a JavaScript
						// framework was detected, otherwise 1.
						if (checkUrlResponse.PreAuditResults.JavaScriptRendering && checkUrlResponse.WebsiteAudit.Id == 0L)
						{
							if (checkUrlResponse.PreAuditResults.JavaScriptRenderingFramework.IsNotNullOrEmpty())
							{
								checkUrlResponse.WebsiteAudit.Settings.JavaScriptRenderingTimeout = 5;
							}
							else
							{
								checkUrlResponse.WebsiteAudit.Settings.JavaScriptRenderingTimeout = 1;
							}
						}
						if (name.IsNotNullOrEmpty())
						{
							checkUrlResponse.WebsiteAudit.Name = name;
						}
						// If the check followed a redirect, the audit points at the final URL
						// rather than the one typed in.
						if (checkUrlResponse.PreAuditResults.RedirectedUrl.IsNotNullOrEmpty())
						{
							checkUrlResponse.WebsiteAudit.Url = checkUrlResponse.PreAuditResults.RedirectedUrl;
						}
						else
						{
							checkUrlResponse.WebsiteAudit.Url = url;
						}
					}
					else if (checkUrlResponse.WebsiteAudit?.Settings != null)
					{
						checkUrlResponse.WebsiteAudit.Settings.UserAgentString = text2;
						checkUrlResponse.WebsiteAudit.Settings.AcceptLanguage = text;
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure discards partial results and reports the exception message with an
				// Error status.
				checkUrlResponse.PreAuditResults = new PreAuditResults();
				checkUrlResponse.PreAuditResults.Status = "Error";
				checkUrlResponse.PreAuditResults.Message = ex.Message;
			}
			return Response.AsJson(checkUrlResponse);
		}
	}
}
