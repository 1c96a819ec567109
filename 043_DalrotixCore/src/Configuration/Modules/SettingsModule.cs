/*
 * Serves HTTP routes for reading and changing the shared application settings, for tracking
 * onboarding progress per view, and for listing every hint grouped by report section. Most
 * handlers change `_application.Settings` in memory and then call `UpdateSettings` to persist it,
 * so later requests see the change. Onboarding state is read and written through
 * `MainDatabaseSession` queries and commands keyed by a "view" name. The constructor passes
 * "Settings" to the base module and binds each handler to a route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using Dalrotix.Core.Configuration.Models.Requests;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Http;
using Dalrotix.Core.Launcher;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Nancy.Models;
using Dalrotix.Core.Onboarding;
using Dalrotix.Core.Onboarding.Commands;
using Dalrotix.Core.Onboarding.Queries;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;

namespace Dalrotix.Core.Configuration.Modules
{
  internal class SettingsModule : BaseModule
  {
    private readonly Application _application;

    public SettingsModule(
      Application application,
      MainDatabaseSession mainDatabaseSession,
      ILogger logger) : base(mainDatabaseSession, logger, "Settings")
    {
      _application = application;
      // Each route maps to a private handler; none of the handlers reads its dynamic route
      // argument, so all input comes from the form, the query string or model binding.
      Get["/GetSettings"] = GetSettings;
      Get["/ReloadSettings"] = ReloadSettings;
      Post["/SaveSettings"] = SaveSettings;
      Post["/SaveProxySettings"] = SaveProxySettings;
      Get["/GetLanguages"] = GetLanguages;
      Post["/NeedsOnboarding"] = NeedsOnboarding;
      Post["/DeleteOnboardingState"] = DeleteOnboardingState;
      Post["/UpdateOnboarding"] = UpdateOnboarding;
      Get["/GetOnboarding"] = GetOnboarding;
      Get["/HasInternetConnection"] = HasInternetConnection;
      Get["/Version"] = Version;
      Get["/DefaultExcludedHosts"] = DefaultExcludedHosts;
      Get["/DefaultExcludedPaths"] = DefaultExcludedPaths;
      Post["/ResetExcluded"] = ResetExcluded;
      Get["/EnableLoadOnStartup"] = EnableLoadOnStartup;
      Get["/DisableLoadOnStartup"] = DisableLoadOnStartup;
      Get["/AllHints"] = AllHints;
    }

    private Response Version(dynamic o) => Response.AsJson(_application.Version);

    private Response DeleteOnboardingState(dynamic o)
    {
      // Deletion is sent without checking for a result, so this handler returns true whether or
      // not any state existed for the view.
      string str = Request.Form["view"];
      MainDatabaseSession.Execute(new DeleteOnboardingStateCommand(str));
      return Response.AsJson(true);
    }

    private Response NeedsOnboarding(dynamic o)
    {
      string str = Request.Form["view"];
      // The response takes one of three forms: false when no onboarding is needed, the step list
      // when steps exist, or true when onboarding is needed but no steps were found.
      bool flag = MainDatabaseSession.Query(new NeedsOnboardingQuery(str));
      if (!flag)
        return Response.AsJson(flag);
      List<OnboardingStep> data = MainDatabaseSession.Query(new FetchViewOnboardingStepsQuery(str));
      return data.HasItems() ? Response.AsJson(data) : Response.AsJson(true);
    }

    private Response GetOnboarding(dynamic o)
    {
      // The view comes from the query string here, not the form, and the steps come from
      // `OnboardingStepsClient` instead of the database; an empty result is answered with true, as
      // in `NeedsOnboarding`.
      List<OnboardingStep> data = OnboardingStepsClient.FetchViewSteps(Request.Query["view"]);
      return data.HasItems() ? Response.AsJson(data) : Response.AsJson(true);
    }

    private Response UpdateOnboarding(dynamic o)
    {
      string str = Request.Form["view"];
      // Assigning the dynamic form values to typed locals converts them to int and bool before the
      // command is built.
      int num = Request.Form["step"];
      bool flag = Request.Form["completed"];
      MainDatabaseSession.Execute(new InsertOrUpdateOnboardingStateCommand(str, num, flag));
      return Response.AsJson(true);
    }

    private Response HasInternetConnection(dynamic o)
    {
      // The four proxy fields are copied from the current settings, so the connectivity check goes
      // through the same proxy that other requests use.
      WebRequesterConfig webRequearterConfig = WebRequesterConfig.Create();
      webRequearterConfig.ProxyHost = _application.Settings.ProxyHost;
      webRequearterConfig.ProxyPort = _application.Settings.ProxyPort;
      webRequearterConfig.ProxyPassword = _application.Settings.ProxyPassword;
      webRequearterConfig.ProxyUsername = _application.Settings.ProxyUsername;
      HttpRequestHttpWebResponseWrapper webResponseWrapper = HttpRequester.GetString(new Uri(string.Format("https://api-v5.dalrotix.example/api/{0}", (object) "License/HasConnection")), webRequearterConfig);
      // Any caught exception gives false; otherwise only status 200 counts as connected, so a
      // reply such as 302 or 503 also gives false.
      return webResponseWrapper.Exception != null || webResponseWrapper.WebException != null ? Response.AsJson(false) : Response.AsJson(webResponseWrapper.StatusCode == System.Net.HttpStatusCode.OK);
    }

    private Response GetLanguages(dynamic o) => Response.AsJson(BrowserLanguages.Fetch());

    private Response GetSettings(dynamic o)
    {
      // The audit data directory check runs before serialising; this handler and `ReloadSettings`
      // read through `Application.Instance` instead of the injected `_application`.
      Application.Instance.Settings.CheckAuditDataDirectoryExists();
      return Response.AsJson(Application.Instance.Settings);
    }

    private Response EnableLoadOnStartup(dynamic o)
    {
      // The flag is changed and saved only after startup registration succeeds; any exception is
      // swallowed and the client receives false.
      try
      {
        StartUpManager.AddApplicationToCurrentUserStartup();
        _application.Settings.LoadOnStartup = true;
        _application.UpdateSettings();
        return Response.AsJson(true);
      }
      catch
      {
      }
      return Response.AsJson(false);
    }

    private Response DisableLoadOnStartup(dynamic o)
    {
      // This mirrors `EnableLoadOnStartup`: it unregisters first, then clears and saves the flag,
      // and returns false on any exception.
      try
      {
        StartUpManager.RemoveApplicationFromCurrentUserStartup();
        _application.Settings.LoadOnStartup = false;
        _application.UpdateSettings();
        return Response.AsJson(true);
      }
      catch
      {
      }
      return Response.AsJson(false);
    }

    private Response ReloadSettings(dynamic o)
    {
      // The settings are reloaded first, so the response carries the freshly loaded values and not
      // the old in-memory ones.
      Application.Instance.ReloadSettings();
      return Response.AsJson(Application.Instance.Settings);
    }

    private Response SaveSettings(dynamic o)
    {
      // The old flag must be read before the bound settings replace the whole object, or the
      // change could not be detected. For example, if the old value is true and the posted value
      // is false, the application is removed from startup.
      bool loadOnStartup = _application.Settings.LoadOnStartup;
      SettingsRequest settingsRequest = this.Bind<SettingsRequest>();
      _application.Settings = settingsRequest.Settings;
      _application.UpdateSettings();
      // The new settings are saved before the startup registration is changed, and a failure to
      // change registration is ignored, so the response is true either way.
      if (loadOnStartup && !settingsRequest.Settings.LoadOnStartup)
      {
        try
        {
          StartUpManager.RemoveApplicationFromCurrentUserStartup();
        }
        catch
        {
        }
      }
      else if (!loadOnStartup && settingsRequest.Settings.LoadOnStartup)
      {
        try
        {
          StartUpManager.AddApplicationToCurrentUserStartup();
        }
        catch
        {
        }
      }
      return Response.AsJson(true);
    }

    private Response SaveProxySettings(dynamic o)
    {
      // Only the four proxy fields are overwritten and every other setting is kept; after saving,
      // the Chrome process is restarted.
      ProxyRequest model = this.Bind<ProxyRequest>();
      this._application.Settings.ProxyHost = model.ProxyHost;
      this._application.Settings.ProxyPort = model.ProxyPort;
      this._application.Settings.ProxyUsername = model.ProxyUsername;
      this._application.Settings.ProxyPassword = model.ProxyPassword;
      this._application.UpdateSettings();
      this._application.RestartChromeProcess();
      return (Response) Response.AsJson(true);
    }

    private Response ResetExcluded(dynamic o)
    {
      // The posted settings replace the current ones as a whole, and only then are the excluded
      // lists reset on that object. The saved result is returned, so the client sees the reset
      // lists.
      SettingsRequest settingsRequest = this.Bind<SettingsRequest>();
      _application.Settings = settingsRequest.Settings;
      _application.Settings.ResetExcluded();
      _application.UpdateSettings();
      return Response.AsJson(_application.Settings);
    }

    private Response DefaultExcludedHosts(dynamic o)
    {
      // A new `Settings` instance supplies the default exclusions without touching the current
      // settings; `DefaultExcludedPaths` reads its defaults the same way.
      Settings settings = new Settings();
      return Response.AsJson(settings.ExcludedHosts);
    }

    private Response DefaultExcludedPaths(dynamic o)
    {
      Settings settings = new Settings();
      return Response.AsJson(settings.ExcludedPaths);
    }

    private Response AllHints(dynamic o)
    {
      // A synthetic audit is built with every optional analysis switched on, so `CanIncludeHint`
      // does not drop a hint because its feature is disabled; only the length thresholds come from
      // the user's settings.
      WebsiteAuditCrawl websiteAudit = new WebsiteAuditCrawl
      {
        Id = 99999999999L
      };
      websiteAudit.Settings.TitleTooShort = _application.Settings.TitleTooShort;
      websiteAudit.Settings.TitleTooLong = _application.Settings.TitleTooLong;
      websiteAudit.Settings.MetaDescriptionTooShort = _application.Settings.MetaDescriptionTooShort;
      websiteAudit.Settings.MetaDescriptionTooLong = _application.Settings.MetaDescriptionTooLong;
      websiteAudit.Settings.Header1TooShort = _application.Settings.Header1TooShort;
      websiteAudit.Settings.Header1TooLong = _application.Settings.Header1TooLong;
      websiteAudit.Settings.DoExternalUrls = true;
      websiteAudit.Settings.DoGoogleSearchConsole = true;
      websiteAudit.Settings.DoAccessibility = true;
      websiteAudit.Settings.DoAmpAnalysis = true;
      websiteAudit.Settings.DoInternationalAnalysis = true;
      websiteAudit.Settings.DoGoogleAnalytics = true;
      websiteAudit.Settings.GoogleAnalyticsSettings = new GoogleAnalyticsSettings()
      {
        AccountId = 9999
      };
      websiteAudit.Settings.DoFrontend = true;
      websiteAudit.Settings.DoResourceAnalysis = true;
      websiteAudit.Settings.DoSecurity = true;
      websiteAudit.Settings.DoSitemapAnalysis = true;
      websiteAudit.Settings.CrawlSitemaps = true;
      // The version is read from the assembly that holds `Application`, and its major part decides
      // which performance sections are created below.
      Version version = Assembly.GetAssembly(typeof (Application)).GetName().Version;
      websiteAudit.VersionMajor = version.Major;
      websiteAudit.VersionMinor = version.Minor;
      websiteAudit.VersionBuild = version.Build;
      // The hint cache is loaded with the process database session before the client is
      // constructed; of the fetched hints, only those of type `Hint` are kept.
      HintsClient.LoadCache(websiteAudit, ProcessDatabaseSession);
      HintsClient hintsClient = new HintsClient(websiteAudit);
      IEnumerable<Hint> hints = hintsClient.FetchAllHints().Where((h => h.Type == HintType.Hint));
      // Only hints whose section or subsection matches one of these keys are collected; all others
      // are silently dropped.
      Dictionary<string, List<Hint>> dictionary = new Dictionary<string, List<Hint>>();
      dictionary.Add("Crawl Report", new List<Hint>());
      dictionary.Add("Crawl", new List<Hint>());
      dictionary.Add("Internal URLs", new List<Hint>());
      dictionary.Add("Redirects", new List<Hint>());
      dictionary.Add("Resources", new List<Hint>());
      dictionary.Add("Indexability", new List<Hint>());
      dictionary.Add("Links", new List<Hint>());
      dictionary.Add("On Page", new List<Hint>());
      dictionary.Add("Duplicate Content", new List<Hint>());
      dictionary.Add("Security", new List<Hint>());
      // Below major version 5, the layout uses "Page Speed" and "Front-end"; from version 5 on, it
      // uses a single "Performance" section. "Mobile Friendly" appears in both.
      if (websiteAudit.VersionMajor < 5)
      {
        dictionary.Add("Page Speed", new List<Hint>());
        dictionary.Add("Mobile Friendly", new List<Hint>());
        dictionary.Add("Front-end", new List<Hint>());
      } else
      {
        dictionary.Add("Performance", new List<Hint>());
        dictionary.Add("Mobile Friendly", new List<Hint>());
      }
      dictionary.Add("Accessibility", new List<Hint>());
      dictionary.Add("XML Sitemaps", new List<Hint>());
      dictionary.Add("International", new List<Hint>());
      dictionary.Add("Organic Search Traffic", new List<Hint>());
      dictionary.Add("AMP", new List<Hint>());
      dictionary.Add("External URLs", new List<Hint>());
      foreach (Hint hint in hints)
      {
        List<Hint> hintList = (List<Hint>) null;
        // `Section` is matched first and `SubSection` is only the fallback; a hint whose `Section`
        // is "Crawl Report" lands there even if its `SubSection` is also a key.
        if (dictionary.ContainsKey(hint.Section))
          hintList = dictionary[hint.Section];
        else if (dictionary.ContainsKey(hint.SubSection))
          hintList = dictionary[hint.SubSection];
        // `CanIncludeHint` filters further against the synthetic settings and statistics, with
        // false as its last argument.
        if (hintList != null && HintsClient.CanIncludeHint(websiteAudit.Settings, 
          websiteAudit.HintStatistics, hint, false))
        {
          // A placeholder title built from the id keeps untitled hints visible and gives the title
          // sort a value.
          if (hint.Title.IsNullOrEmpty())
            hint.Title = "NO TITLE FOR " + hint.Id;
          hintList.Add(hint);
        }
      }
      // The "Crawl Report" list replaces the list gathered under "Crawl", so hints matched
      // directly to "Crawl" are not returned, and the section is shown under the name "Crawl".
      dictionary["Crawl"] = dictionary["Crawl Report"];
      dictionary.Remove("Crawl Report");
      SectionHintsResponse hintsResponse = new SectionHintsResponse();
      foreach (KeyValuePair<string, List<Hint>> keyValuePair in
        dictionary)
      {
        // Empty sections are omitted. Each section's URL is taken from the first hint collected
        // for it, before the hints are sorted by title.
        if (keyValuePair.Value.Count != 0)
        {
          SectionHint sectionHint = new SectionHint()
          {
            Name = keyValuePair.Key,
            Url = keyValuePair.Value[0].SectionUrl,
            Hints = keyValuePair.Value.OrderBy((h => h.Title)).ToList()
          };
          hintsResponse.SectionHints.Add(sectionHint);
        }
      }
      // Sections are ordered by name, so the order in which keys were added to the dictionary does
      // not affect the output.
      hintsResponse.SectionHints = hintsResponse.SectionHints.OrderBy((s => s.Name)).ToList();
      return Response.AsJson(hintsResponse);
    }
  }
}
