/*
 * Inserts a list of Link rows in one transaction while holding the base class's Locker, so
 * executions sharing that lock do not overlap. A null or empty list does nothing.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Commands
{
    class InsertLinksCommand : DatabaseCommandBase
    {
        private readonly List<Link> _links;

        public InsertLinksCommand(List<Link> links)
        {
            _links = links;
        }

        public override void Execute(IDbConnection connection)
        {
            if (_links == null || _links.Count == 0)
            {
                return;
            }

            lock (Locker)
            {
                var transaction = connection.BeginTransaction();

                try
                {
                    var query = SqlBuilder.InsertWithRowId<Link>();

                    // Dapper runs the insert once per link, all inside the same transaction, so
                    // the commit publishes every row together.
                    connection.Execute(query, _links, transaction);
                    transaction.Commit();
                }
                catch (System.Exception ex)
                {
                    // A failure is logged and not rethrown. The transaction is then disposed in
                    // finally without a commit.
                    Logger.Fatal(ex, "An error occurred whilst inserting Links");
                }
                finally
                {
                    transaction.Dispose();
                }
            }
        }

        public override void Validate()
        {
            
        }
    }
}
