using Dapper;
using Dalrotix.Core.Data;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    /// <summary>
    ///     Removes the reason for stop in a <see cref="WebsiteAuditCrawl" /> record.
    /// </summary>
    public sealed class RemoveReasonForStopCommand : DatabaseCommandBase
    {
        #region Fields

        /// <summary>
        /// Only Id is read from the crawl; no other field is written back.
        /// </summary>
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="RemoveReasonForStopCommand" /> class.
        /// </summary>
        /// <param name="websiteAuditCrawl">The website audit crawl to repersist.</param>
        public RemoveReasonForStopCommand(WebsiteAuditCrawl websiteAuditCrawl) => _websiteAuditCrawl = websiteAuditCrawl;

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Clears only the stop reason and leaves Status as it is.
        /// </summary>
        public override void Execute(IDbConnection connection, IDbTransaction transaction) =>
            connection.Execute("UPDATE WebsiteAuditCrawl SET StoppedReason = NULL WHERE Id = @Id", _websiteAuditCrawl,
                transaction);

        #endregion
    }
}
