/*
 * Loads and saves the application Settings through the main database session. Load runs a
 * synchronous query. Save first calls the settings' audit-data-directory check and then returns
 * the task of an asynchronous update command.
 */
using System.Threading.Tasks;
using Dalrotix.Common.Configuration;
using Dalrotix.Core.Configuration.Commands;
using Dalrotix.Core.Configuration.Queries;
using Dalrotix.Core.ContentExtraction.Commands;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Configuration
{
    internal sealed class SettingsManager
    {
        readonly IMainDatabaseSession _databaseSession;

        public SettingsManager(IMainDatabaseSession databaseSession)
        {
            _databaseSession = databaseSession;
        }

        public Settings Load() => _databaseSession.Query(new GetSettingsQuery());

        public Task Save(Settings settings)
        {
            // The directory check runs before the update command is created, so it completes ahead
            // of any database write.
            settings.CheckAuditDataDirectoryExists();
            return _databaseSession.ExecuteAsync(new UpdateSettingsCommand(settings));
        }

        public void CreateSettings()
        {
            new Settings();
        }
    }
}
