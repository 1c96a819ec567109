/*
 * Inserts a WebsiteAuditCrawl row under the Id already on the entity instead of letting the
 * database assign one, and provides a static helper that flattens the crawl's object members into
 * its Serialized* string properties. Execute writes whatever those properties currently hold and
 * does not call Serialize itself, so a caller wanting current JSON in the row runs Serialize
 * first. Both methods do nothing for a crawl whose Id is 0.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Common.Strings;
using Dalrotix.Core.Data;
using Dalrotix.Json;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    /// <summary>
    ///     Creates a new <see cref="WebsiteAuditCrawl" /> record.
    /// </summary>
    public sealed class InsertWebsiteAuditCrawlWithIdCommand : DatabaseCommandBase
    {
        #region Fields

        private readonly WebsiteAuditCrawl _websiteAuditCrawl;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="InsertWebsiteAuditCrawlWithIdCommand" /> class.
        /// </summary>
        /// <param name="websiteAuditCrawl">The website audit crawl to persist.</param>
        public InsertWebsiteAuditCrawlWithIdCommand(WebsiteAuditCrawl websiteAuditCrawl)
            => _websiteAuditCrawl = websiteAuditCrawl;

        #endregion

        #region Overridden Methods

        /// <inheritdoc />
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // A crawl with Id 0 is skipped entirely: nothing is written and no error is raised.
            if (_websiteAuditCrawl.Id == 0)
                return;

            var sql = SqliteSqlBuilder.InsertWithId<WebsiteAuditCrawl>();
            connection.Execute(sql, _websiteAuditCrawl, transaction);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Copies object state into the string properties ahead of persistence; a null member
        /// leaves its serialized property as it was rather than clearing it, so a value set earlier
        /// survives.
        /// </summary>
        internal static void Serialize(WebsiteAuditCrawl websiteAuditCrawl)
        {
            if (websiteAuditCrawl.Id == 0)
                return;

            if (websiteAuditCrawl.Settings != null)
            {
                // An empty settings Url is filled from the crawl's own Url before serializing, so
                // in that case the stored settings carry the crawl's Url.
                if (string.IsNullOrEmpty(websiteAuditCrawl.Settings.Url))
                    websiteAuditCrawl.Settings.Url = websiteAuditCrawl.Url;

                websiteAuditCrawl.SerializedSettings = websiteAuditCrawl.Settings.Serialize();

                // The Google account ids are also copied to their own properties, separate from
                // the serialized settings; a null sub-setting leaves the matching id unchanged.
                if (websiteAuditCrawl.Settings.GoogleAnalyticsSettings != null)
                    websiteAuditCrawl.GoogleAnalyticsAccountId =
                        websiteAuditCrawl.Settings.GoogleAnalyticsSettings.GoogleAccountId;

                if (websiteAuditCrawl.Settings.GoogleSearchConsoleSettings != null)
                    websiteAuditCrawl.GoogleSearchConsoleAccountId =
                        websiteAuditCrawl.Settings.GoogleSearchConsoleSettings.GoogleAccountId;
            }

            websiteAuditCrawl.SerializedPreAuditResults = websiteAuditCrawl.PreAuditResults.Serialize();

            if (websiteAuditCrawl.HintStatistics != null)
                websiteAuditCrawl.SerializedHintStatistics = JsonHelper.Serialize(websiteAuditCrawl.HintStatistics);

            if (websiteAuditCrawl.WebsiteAuditProgress != null)
                websiteAuditCrawl.SerializedWebsiteAuditProgress =
                    JsonHelper.Serialize(websiteAuditCrawl.WebsiteAuditProgress);

            if (websiteAuditCrawl.SslValidatorResult != null)
                websiteAuditCrawl.SerializedSslValidatorResult =
                    JsonHelper.Serialize(websiteAuditCrawl.SslValidatorResult);

            if (websiteAuditCrawl.PreviousHintStatistics != null)
                websiteAuditCrawl.SerializedPreviousHintStatistics =
                    JsonHelper.Serialize(websiteAuditCrawl.PreviousHintStatistics);

            if (websiteAuditCrawl.CrawledLog != null)
                websiteAuditCrawl.SerializedCrawledLog = JsonHelper.Serialize(websiteAuditCrawl.CrawledLog);
        }

        #endregion
    }
}
