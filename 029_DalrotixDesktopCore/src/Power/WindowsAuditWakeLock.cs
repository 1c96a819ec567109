using Serilog;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.Desktop.Core.Power;

/// <summary>
/// Holds a Windows power request for the lifetime of an audit, so an unattended overnight
/// run is not silently suspended when the user walks away and the screen locks.
/// </summary>
/// <remarks>
/// Nests: concurrent audits share a single request reference-counted against however many
/// are running, so one finishing never releases a sibling's lock.
/// </remarks>
public sealed class WindowsAuditWakeLock : IAuditWakeLock
{
    internal const string Reason = "Dalrotix is running an audit";

    private readonly IPowerRequestApi _api;
    private readonly ILogger _logger;

    private readonly Lock _sync = new();
    private int _leases;
    private PowerRequest? _request;

    internal WindowsAuditWakeLock(IPowerRequestApi api, ILogger logger)
    {
        _api = api;
        _logger = logger.ForContext<WindowsAuditWakeLock>();
    }

    /// <summary>The production lock on Windows; <c>null</c> everywhere else.</summary>
    public static IAuditWakeLock? CreateForCurrentPlatform(ILogger logger) =>
        OperatingSystem.IsWindows() ? new WindowsAuditWakeLock(new Win32PowerRequestApi(), logger) : null;

    /// <inheritdoc />
    public IDisposable Acquire(long websiteAuditCrawlId)
    {
        lock (_sync)
        {
            _leases++;

            // Only the first concurrent lease creates the power request; later ones share it.
            if (_leases == 1)
            {
                // On failure this stores null, yet the lease count still rises, so releases stay
                // balanced and no request is retried until the count returns to zero.
                _request = Set(websiteAuditCrawlId);
            }
        }

        return new Lease(this, websiteAuditCrawlId);
    }

    private PowerRequest? Set(long websiteAuditCrawlId)
    {
        try
        {
            var request = _api.Create(Reason);

            try
            {
                // If either flag fails the request is closed before rethrowing, so a half-set
                // handle is never kept.
                _api.Set(request, PowerRequestType.SystemRequired);
                _api.Set(request, PowerRequestType.ExecutionRequired);
            }
            catch
            {
                _api.Close(request);
                throw;
            }

            _logger.Information("Audit wake lock set for {WebsiteAuditCrawlId}", websiteAuditCrawlId);

            return request;
        }
        catch (Exception exception)
        {
            // The audit still runs, only without the wake lock.
            _logger.Warning(exception, "Audit wake lock could not be set for {WebsiteAuditCrawlId}; Windows may sleep during the audit", websiteAuditCrawlId);

            return null;
        }
    }

    private void Release(long websiteAuditCrawlId)
    {
        lock (_sync)
        {
            _leases--;

            // The last release clears the request; if setting it had failed there is nothing to
            // clear.
            if (_leases > 0 || _request is not { } request)
            {
                return;
            }

            _request = null;

            try
            {
                // Flags are cleared in reverse order of setting, and the handle is closed even
                // when clearing fails.
                _api.Clear(request, PowerRequestType.ExecutionRequired);
                _api.Clear(request, PowerRequestType.SystemRequired);

                _logger.Information("Audit wake lock cleared for {WebsiteAuditCrawlId}", websiteAuditCrawlId);
            }
            catch (Exception exception)
            {
                _logger.Warning(exception, "Audit wake lock could not be cleared for {WebsiteAuditCrawlId}", websiteAuditCrawlId);
            }
            finally
            {
                _api.Close(request);
            }
        }
    }

    private sealed class Lease(WindowsAuditWakeLock owner, long websiteAuditCrawlId) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A lease releases at most once, even if disposed repeatedly or from several threads.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.Release(websiteAuditCrawlId);
            }
        }
    }
}
