using Serilog;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Google;

/// <summary>
/// Clears a Google account's id from the audits and crawls that use it, before the account row
/// itself is deleted.
/// </summary>
public sealed class GoogleAccountRemover
{
    private readonly IMainDatabaseSession _mainDatabaseSession;
    private readonly ILogger _logger;

    public GoogleAccountRemover(IMainDatabaseSession mainDatabaseSession, ILogger logger)
    {
        _mainDatabaseSession = mainDatabaseSession;
        _logger = logger;
    }

    public void RemoveSheetsAccount(int googleAccountId)
    {
        _logger.Information("Removing Google Sheets account {GoogleAccountId} from website audits", googleAccountId);
        _mainDatabaseSession.ExecuteCommand(new RemoveGoogleSheetsAccountFromWebsiteAuditsCommand(googleAccountId));
    }

    public void RemoveAnalyticsAccount(int googleAccountId)
    {
        _logger.Information("Removing Google Analytics / Search Console account {GoogleAccountId} from website audits", googleAccountId);
        _mainDatabaseSession.ExecuteCommand(new RemoveGoogleAccountFromWebsiteAuditsCommand(googleAccountId));
    }
}
