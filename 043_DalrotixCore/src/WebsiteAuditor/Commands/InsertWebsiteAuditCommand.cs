using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Common.Strings;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    /// <summary>
    ///     Creates a new <see cref="WebsiteAudit" /> record.
    /// </summary>
    public sealed class InsertWebsiteAuditCommand : DatabaseCommandBase
    {
        #region Fields

        /// <summary>
        /// Built once per type and shared by all instances, since the statement depends only on the
        /// entity shape.
        /// </summary>
        private static readonly string Sql = SqliteSqlBuilder.InsertWithRowId<WebsiteAudit>();

        private readonly WebsiteAudit _websiteAudit;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="InsertWebsiteAuditCommand" /> class.
        /// </summary>
        /// <param name="websiteAudit">The website audit to persist.</param>
        public InsertWebsiteAuditCommand(WebsiteAudit websiteAudit) => _websiteAudit = websiteAudit;

        #endregion

        #region Overridden Methods

        /// <inheritdoc />
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // A fresh identifier is assigned on every execution, so running the same command twice
            // gives the audit a new Uuid each time.
            _websiteAudit.Uuid = UuidFactory.NewNoHyphens();
            // This query runs within the supplied transaction, like the other statements here.
            var newIds = connection.Query<long>(Sql, _websiteAudit, transaction);
            // If no id comes back, Id stays 0.
            _websiteAudit.Id = newIds.FirstOrDefault();
        }

        #endregion
    }
}
