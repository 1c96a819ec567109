/*
 * Inserts a batch of near-duplicate pairs for one URL and stores how many there are on that URL's
 * row, in a single transaction. Dapper runs the insert once per list element. The count update
 * then takes its Id from the first element and its value from the list size.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Commands {
    internal class InsertNearDuplicateContentCommand : DatabaseCommandBase {
        private readonly List<NearDuplicateContent> _nearDuplicateContent;

        public InsertNearDuplicateContentCommand(
            List<NearDuplicateContent> nearDuplicateContent) {
            _nearDuplicateContent = nearDuplicateContent;
        }

        public override void Execute(IDbConnection connection) {
            // The lock is on the inherited Locker object, so this runs one at a time with any
            // other code that locks the same object.
            lock (Locker) {
                var transaction = connection.BeginTransaction();
                try {
                    const string insert =
                        "INSERT INTO NearDuplicateContent (UrlId, DuplicateUrlId, Hash) VALUES (@UrlId, @DuplicateUrlId, @Hash)";
                    connection.Execute(insert, _nearDuplicateContent, transaction);

                    const string updateCount =
                        "UPDATE UrlResource SET NearDuplicateCount = @NearDuplicateCount WHERE Id = @Id";
                    // This count is correct only if every entry shares the first entry's UrlId.
                    // For example, three pairs for UrlId 42 set NearDuplicateCount to 3 on row 42.
                    // An empty list throws here on index 0 and is caught, so Commit is not
                    // reached.
                    connection.Execute(updateCount,
                        new {
                                Id = _nearDuplicateContent[0].UrlId,
                                NearDuplicateCount = _nearDuplicateContent.Count
                            },
                        transaction);

                    transaction.Commit();
                }
                catch {
                }
                finally {
                    // If either statement throws, the catch handles it before Commit runs, so the
                    // transaction is disposed uncommitted and neither change is kept.
                    transaction.Dispose();
                }
            }
        }

        public override void Validate() {
        }
    }
}
