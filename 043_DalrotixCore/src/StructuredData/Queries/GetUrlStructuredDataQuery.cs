/*
 * Loads every structured data object on one page as a tree. It starts with the top-level objects,
 * which have a null ParentKey, then recursively loads each object's properties and each property's
 * nested object. The nested object is looked up by ParentKey equal to the property's Key, so there
 * is one query per property and the query count grows with the size of the tree. All reads use the
 * caller's transaction.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.StructuredData.Queries
{
    public sealed class GetUrlStructuredDataQuery : IDatabaseQuery<List<StructuredDataObject>>
    {
        private readonly long _urlHash;

        public GetUrlStructuredDataQuery(long urlHash)
        {
            _urlHash = urlHash;
        }

        public List<StructuredDataObject> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var results = connection.Query<StructuredDataObject>("SELECT * FROM StructuredDataObject WHERE UrlHash = @UrlHash AND ParentKey IS NULL", new
            {
                UrlHash = _urlHash
            }, transaction).AsList();

            foreach (var result in results)
            {
                BuildEntityData(connection, transaction, result);
            }

            return results;
        }

        private static void BuildEntityData(IDbConnection connection, IDbTransaction transaction, StructuredDataObject entity)
        {
            var properties = connection.Query<StructuredDataProperty>("SELECT * FROM StructuredDataProperty WHERE ObjectKey = @ObjectKey", new
            {
                ObjectKey = entity.Key
            }, transaction).AsList();

            // This replaces any Properties the mapped object already held.
            entity.Properties = properties;

            foreach (var property in entity.Properties)
            {
                // LIMIT 1 allows at most one nested object per property; any further rows with
                // that ParentKey are ignored.
                var child = connection.Query<StructuredDataObject>("SELECT * FROM StructuredDataObject WHERE ParentKey = @ParentKey LIMIT 1", new
                {
                    ParentKey = property.Key
                }, transaction).FirstOrDefault();

                if (child != null)
                {
                    property.Object = child;
                    // Loading is depth-first, so the recursion goes as deep as the objects are
                    // nested.
                    BuildEntityData(connection, transaction, child);
                }
            }
        }
    }
}
