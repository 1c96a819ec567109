/*
 * Saves a Settings object to its table inside one transaction, after flattening its Onboarding
 * list into comma-separated column text.
 */
using Dapper;
using System.Data;
using System.Threading.Tasks;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Configuration.Commands
{
    internal class UpdateSettingsCommand : DatabaseCommandBaseAsync
    {
        readonly Settings _settings;

        public UpdateSettingsCommand(Settings settings)
        {
            _settings = settings;
        }

        public override Task ExecuteAsync(IDbConnection connection)
        {
            var updateSql = SqlBuilder.Update<Settings>();
            
            // This must run before the update because Dapper reads SerializedOnboarding as a
            // parameter; ["a","b"] becomes "a,b", which GetSettingsQuery splits back.
            _settings.SerializedOnboarding = string.Join(",", _settings.Onboarding);
            return ExecuteWithTransactionAsync(connection, transaction => connection.ExecuteAsync(updateSql, _settings, transaction));
        }
    }
}
