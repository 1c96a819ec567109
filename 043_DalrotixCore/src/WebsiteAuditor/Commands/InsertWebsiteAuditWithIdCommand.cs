/*
 * Inserts a WebsiteAudit row under the Id it already carries and provides a static helper that
 * turns the audit's Settings and PreAuditResults into their serialized string properties. Execute
 * persists those properties as they stand without calling Serialize, and both methods return early
 * when Id is 0.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Common.Strings;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    /// <summary>
    ///     Creates a new <see cref="WebsiteAudit" /> record.
    /// </summary>
    public sealed class InsertWebsiteAuditWithIdCommand : DatabaseCommandBase
    {
        #region Fields

        private readonly WebsiteAudit _websiteAudit;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="InsertWebsiteAuditWithIdCommand" /> class.
        /// </summary>
        /// <param name="websiteAudit">The website audit to persist.</param>
        public InsertWebsiteAuditWithIdCommand(WebsiteAudit websiteAudit) => _websiteAudit = websiteAudit;

        #endregion

        #region Overridden Methods

        /// <inheritdoc />
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            if (_websiteAudit.Id == 0)
                return;

            var sql = SqliteSqlBuilder.InsertWithId<WebsiteAudit>();
            connection.Execute(sql, _websiteAudit, transaction);
        }

        #endregion

        #region Methods

        internal static void Serialize(WebsiteAudit websiteAudit)
        {
            if (websiteAudit.Id == 0)
                return;

            if (websiteAudit.Settings != null)
            {
                // A missing settings Url is taken from the audit's Url first, so it ends up in the
                // serialized text.
                if (string.IsNullOrEmpty(websiteAudit.Settings.Url))
                    websiteAudit.Settings.Url = websiteAudit.Url;

                websiteAudit.SerializedSettings = websiteAudit.Settings.Serialize();
            }

            // A null PreAuditResults is guarded here and leaves the serialized value as it was.
            if (websiteAudit.PreAuditResults != null)
                websiteAudit.SerializedPreAuditResults = websiteAudit.PreAuditResults.Serialize();
        }

        #endregion
    }
}
