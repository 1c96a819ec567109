/*
 * Runs the URL Inspection stage of a website audit. It checks that a Google account is configured,
 * loads it, refreshes and stores its access token, and then runs a UrlInspector whose events save
 * each fetched resource to the process database and write progress text to the crawl log. When it
 * is done, it marks URL inspection complete on the crawl's progress and saves the crawl to the
 * main database. Every path that reaches the end, whether the stage is skipped or completed,
 * advances the progress counter twice inside FetchUrlData.
 */
using System;
using System.Linq;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Google;
using Dalrotix.Core.Google.UrlInspect;
using Dalrotix.Core.Google.UrlInspect.Command;
using Dalrotix.Core.Processing;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Processes;

public class UrlInspectCrawlProcess : InlineProcess
{
    
    public const string Name = "URL Inspect";

    private readonly CrawlContext _crawlContext;
    private readonly IWebsiteAuditorConfiguration _configuration;
    private GoogleAccount _googleAccount;
    
    private CrawledLog _crawledLog;
    private WebsiteAuditCrawl _websiteAuditCrawl;
    private UrlInspector _urlInspector;
    
    public UrlInspectCrawlProcess(
        CrawlContext crawlContext,
        IWebsiteAuditorConfiguration configuration,
        IWebsiteAuditPageScheduler pageScheduler,
        Serilog.ILogger logger)
        : base(Name, logger)
    {            
        _crawlContext = crawlContext;
        _configuration = configuration;
    }

    public override void Interrupt()
    {
    }

    public override void Cancel()
    {
        // _urlInspector is null until FetchUrlData creates it, so the stop is null-conditional;
        // cancelling also stops the scheduler and the base process.
        _urlInspector?.Stop();
        ProcessScheduler.Cancel();
        base.Stop();
    }
    
    public override void Stop()
    {
        _urlInspector?.Stop();
        base.Stop();
    }

    public override void Dispose()
    {
    }

    public override IProcessScheduler GetProcessScheduler()
    {
        return Dalrotix.Core.Processing.Process.DefaultProcessScheduler(4);
    }

    public override CrawledLog GetCrawledLog()
    {
        return _crawledLog;
    }

    public override void Process(WebsiteAuditCrawl websiteAuditCrawl, CrawledLog crawledLog, CookieInfoJar cookieInfoJar)
    {
        ExecuteTruncateWalCheckPoints();
        
        // IsRunning is set before the progress counter moves and the fetch starts.
        IsRunning = true;

        _websiteAuditCrawl = websiteAuditCrawl;
        
        IncrementAndUpdateProgressCounter();
        
        _crawledLog = crawledLog;
        crawledLog.Log = "Loading URLs";
            
        LogEvent(websiteAuditCrawl, "Initializing URL Inspection API");

        FetchUrlData();

        IncrementAndUpdateProgressCounter();
        
        ProcessScheduler.Finished();
        
        ExecuteTruncateWalCheckPoints();
    }

    private void FetchUrlData()
    {
        // Check there is a google account
        if (HasStopped() || _configuration.GoogleSearchConsoleSettings.GoogleAccountId == 0)
        {
            Logger.Information("URL Inspect - Not fetching data as GoogleAccountId is 0 for crawl {WebsiteAuditCrawlId}",
                _websiteAuditCrawl.Id);
            _websiteAuditCrawl.WebsiteAuditProgress.UrlInspection = WebsiteAuditProgressState.Complete;
            UpdateWebsiteCrawl();

            // Two increments match the two that a full run makes after the token refresh and after
            // collection, so the counter ends in the same place either way.
            IncrementAndUpdateProgressCounter();
            IncrementAndUpdateProgressCounter();
            return;
        }

        // Fetch Google account
        { 
            var query = new GetGoogleAccountByIdQuery(_configuration.GoogleSearchConsoleSettings.GoogleAccountId);
            _googleAccount = MainDatabaseSession.Query(query);

            // If the configured ID matches no stored account, the stage is skipped in the same
            // way, with a warning logged.
            if (_googleAccount == null)
            {
                Logger.ForContext("GoogleAccountId", _configuration.GoogleSearchConsoleSettings.GoogleAccountId)
                    .Warning("URL Inspect - Not fetching data as _googleAccount is null");
                _websiteAuditCrawl.WebsiteAuditProgress.UrlInspection = WebsiteAuditProgressState.Complete;
                UpdateWebsiteCrawl();
                IncrementAndUpdateProgressCounter();
                IncrementAndUpdateProgressCounter();
                return;
            }
        }


        Log?.Invoke(_websiteAuditCrawl, "Fetching Google Auth Token");

        try
        {
            var googleCredentialsClient = new GoogleCredentialsClient(Logger);
            var credentials = googleCredentialsClient.GetGoogleCredentialsFromServer(_googleAccount);

            var googleAuthenticationClient = new GoogleAuthenticationClient(
                credentials.GoogleCredentials,
                credentials.GoogleSheetsCredentials);

            // The refreshed token is stored on the account object and then saved to the main
            // database, and UrlInspector is given that same account.
            googleAuthenticationClient.RefreshAccessToken(_googleAccount);
            var updateGoogleAccountCommand = new UpdateGoogleAccountCommand(_googleAccount);
            MainDatabaseSession
                .ExecuteCommand(updateGoogleAccountCommand);
        }
        catch (Exception e)
        {
            Logger.ForContext("GoogleAccountId", _configuration.GoogleSearchConsoleSettings.GoogleAccountId)
                .Error(e, "URL Inspect - Error refreshing and updating access token");
            // A token failure returns here without marking URL inspection complete and without
            // advancing the progress counter.
            return;
        }

        IncrementAndUpdateProgressCounter();

        Log?.Invoke(_websiteAuditCrawl, "Connecting to URL Inspect API");
            
        _urlInspector = new UrlInspector(
            ProcessDatabaseSession,
            _websiteAuditCrawl, 
            _crawlContext,
            _googleAccount,
            CancellationToken);

        RegisterEvents(_urlInspector);

        try
        {
            _urlInspector.Collect();
        }
        catch (Exception e)
        {
            Logger.ForContext("GoogleAccountId", _configuration.GoogleSearchConsoleSettings.GoogleAccountId)
                .ForContext("WebsiteAuditCrawlId", _websiteAuditCrawl.Id)
                .Error(e, "URL Inspect - Error collecting data");
        }

        Log?.Invoke(_websiteAuditCrawl, "Disconnecting from URL Inspect API");
            
        IncrementAndUpdateProgressCounter();
            
        _websiteAuditCrawl.WebsiteAuditProgress.UrlInspection = WebsiteAuditProgressState.Complete;
        UpdateWebsiteCrawl();
            
        // Because a Collect failure is caught above, handlers are still removed after a failed
        // collection.
        UnregisterEvents(_urlInspector);
    }

    private void RegisterEvents(UrlInspector urlInspector)
    {
        urlInspector.Progress += Progress;
        urlInspector.Fetched += Fetched;
    }

    private void UnregisterEvents(UrlInspector urlInspector)
    {
        urlInspector.Progress -= Progress;
        urlInspector.Fetched -= Fetched;
    }

    /// <summary>
    /// Any of the errored, finished or stopped flags counts as stopped.
    /// </summary>
    protected bool HasStopped() => IsErrored || IsFinished || IsStopped;

    private void Fetched(Dalrotix.Core.WebsiteAuditor.Urls.UrlResource urlResource)
    {
        // Each fetched resource is written to the process database as soon as it arrives, not in a
        // batch at the end.
        ProcessDatabaseSession.ExecuteCommand(new UpdateUrlResourceInspectDataCommand(urlResource));
    }

    private void Progress(int completion, int minutesRemaining)
    {
        // At 100% the remaining-time part is left out; for 40 and 12 the text is "Fetched 40% of
        // URL Inspect URLs (12 minutes remaining)".
        if (completion == 100)
        {
            _crawledLog.Log = $"Fetched {completion}% of URL Inspect URLs";
            Log?.Invoke(_websiteAuditCrawl, $"Fetched {completion}% of URL Inspect URLs");
            return;
        }

        _crawledLog.Log = $"Fetched {completion}% of URL Inspect URLs ({minutesRemaining} minutes remaining)";
        Log?.Invoke(_websiteAuditCrawl, $"Fetched {completion}% of URL Inspect URLs ({minutesRemaining} minutes remaining)");
    }

    public void UpdateWebsiteCrawl()
    {
        // The crawl is serialized first so the update command stores its current progress state.
        _websiteAuditCrawl.Serialize();
        MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(_websiteAuditCrawl, false, false));
    }
}
