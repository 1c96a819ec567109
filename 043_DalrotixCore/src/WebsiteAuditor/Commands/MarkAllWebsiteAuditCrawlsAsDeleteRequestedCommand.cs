/*
 * Sets the Status of every WebsiteAuditCrawl row belonging to one website audit to
 * WebsiteAuditorStatus.Deleting in a single UPDATE within the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    public sealed class MarkAllWebsiteAuditCrawlsAsDeleteRequestedCommand : DatabaseCommandBase
    {
        #region Fields

        private readonly long _websiteAuditId;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="MarkAllWebsiteAuditCrawlsAsDeleteRequestedCommand" /> class.
        /// </summary>
        /// <param name="websiteAuditId">The id of the website audit whose crawls are marked.</param>
        public MarkAllWebsiteAuditCrawlsAsDeleteRequestedCommand(long websiteAuditId)
            => _websiteAuditId = websiteAuditId;

        #endregion

        #region Overridden Methods

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var sql = $@"UPDATE WebsiteAuditCrawl SET Status = @Status WHERE WebsiteAuditId = @WebsiteAuditId";
            // The filter is the audit id alone, so crawls in any prior status, finished or already
            // deleting, are overwritten; an id with no crawls updates zero rows without error.
            var parameters = new { WebsiteAuditId = _websiteAuditId, Status = WebsiteAuditorStatus.Deleting };
            connection.Execute(sql, parameters, transaction);
        }

        #endregion
    }
}
