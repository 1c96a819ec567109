/*
 * Inserts a list of Resource rows in a single transaction through ExecuteWithTransaction. Dapper
 * runs the INSERT once for each list element and binds each property by name to the matching @
 * parameter.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Commands
{
    internal class InsertResourcesCommand : DatabaseCommandBase
    {
        private readonly List<Resource> _resources;

        public InsertResourcesCommand(List<Resource> resources)
        {
            _resources = resources;
        }

        public override void Execute(IDbConnection connection)
        {
            ExecuteWithTransaction(connection, transaction =>
            {
                // Each Resource must expose WebsiteAuditCrawlId, UrlHash, ParentUrlHash, Width and
                // Height, or Dapper cannot bind the parameter.
                connection.Execute(
                    "INSERT INTO Resource (WebsiteAuditCrawlId, UrlHash, ParentUrlHash, Width, Height) VALUES (@WebsiteAuditCrawlId, @UrlHash, @ParentUrlHash, @Width, @Height)",
                    _resources, transaction);
            });
        }

        /// <summary>
        /// No checks are made, so any list the constructor received is passed to Execute as it
        /// stands.
        /// </summary>
        public override void Validate()
        {
        }
    }
}
