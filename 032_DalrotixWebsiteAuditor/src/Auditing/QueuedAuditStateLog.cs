/*
 * Tracks what has already been logged about why queued audits cannot start, so repeated scheduler
 * ticks log each Chrome launch failure or loss of Internet once per streak. The Observe methods
 * report whether the tick should stop and clear the logged state when the condition goes away.
 */
using Dalrotix.Core.Chrome;
using Serilog;

namespace Dalrotix.WebsiteAuditor.Auditing;

internal sealed class QueuedAuditStateLog
{
    private readonly ILogger _logger;
    private readonly bool _isCloud;
    /// <summary>
    /// Last Chrome failure reason logged; a different reason logs again.
    /// </summary>
    private LaunchFailureReason? _loggedChromeLaunchFailure;
    private bool _noInternetLogged;

    public QueuedAuditStateLog(ILogger logger, bool isCloud)
    {
        _logger = logger;
        _isCloud = isCloud;
    }

    public void ChromeLaunchFailed(LaunchFailureReason reason)
    {
        if (_loggedChromeLaunchFailure == reason)
        {
            return;
        }

        _loggedChromeLaunchFailure = reason;
        // Cloud hosts log launch failures as errors; other hosts log them as warnings.
        if (_isCloud)
        {
            _logger.Error("Audits queued as Chrome Crawler failed to launch. Reason: {Reason}", reason);
        }
        else
        {
            _logger.Warning("Audits queued as Chrome Crawler failed to launch. Reason: {Reason}", reason);
        }
    }

    public void ChromeLaunchSucceeded()
    {
        // Clearing the reason lets the next failure be logged even if it has the same reason.
        _loggedChromeLaunchFailure = null;
    }

    // Returns true when the tick should stop (a fatal launch error for the audit).
    public bool ObserveChrome(bool fatalLaunchError, LaunchFailureReason reason)
    {
        if (!fatalLaunchError)
        {
            ChromeLaunchSucceeded();
            return false;
        }

        ChromeLaunchFailed(reason);
        return true;
    }

    // Returns true when the tick should stop (no Internet connection).
    public bool ObserveInternet(bool connected, long websiteAuditCrawlId)
    {
        if (!connected)
        {
            NoInternetConnection(websiteAuditCrawlId);
            return true;
        }

        InternetConnected();
        return false;
    }

    public void NoInternetConnection(long websiteAuditCrawlId)
    {
        if (_noInternetLogged)
        {
            return;
        }

        // Stays set until InternetConnected runs, so a long outage logs one warning.
        _noInternetLogged = true;
        _logger.Warning("No Internet Connection. Queueing audit {WebsiteAuditCrawlId}", websiteAuditCrawlId);
    }

    public void InternetConnected()
    {
        _noInternetLogged = false;
    }
}
