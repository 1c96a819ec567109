/*
 * Compares two website crawls stored in SQLite by opening the current crawl's database and
 * attaching the other crawl's database under the alias Compare. URLs are matched by UrlHash.
 * Compare first rebuilds the UrlResourceCompareResult table, then fills it with three sets: New
 * (only in the current crawl), Lost (only in the compared crawl) and Found (in both). Each row is
 * tagged with the compared crawl's Id. Every step runs on the one connection returned by
 * AttachDatabase, and the queries rely on Compare being attached to it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Text;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Crawl;

namespace Dalrotix.Core.WebsiteAuditor.Compare
{
    internal class UrlResourceCompare : IDisposable
    {
        /// <summary>
        /// The crawl whose database is opened as the main schema, so its UrlResource table is the
        /// one that unqualified names resolve to and the result table is created there.
        /// </summary>
        private WebsiteAuditCrawl _websiteAuditCrawl;

        public UrlResourceCompare(WebsiteAuditCrawl websiteAuditCrawl)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
        }

        /// <summary>
        /// Returns a connection on the first path with the second path attached as Compare; the
        /// caller owns the connection and must dispose it.
        /// </summary>
        private SQLiteConnection AttachDatabase(IDatabasePath websiteAuditCrawl, IDatabasePath websiteAuditCrawlToCompare)
        {
            SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0};Version=3;New=False;Journal Mode=WAL;Synchronous=NORMAL;Page Size=65536;Cache Size=100000;Pooling=True;Max Pool Size=100;", websiteAuditCrawl.DatabasePath));

            // The path to attach is bound as a parameter instead of being formatted into the SQL
            // text.
            string connectionTemp = "ATTACH @DatabasePath AS Compare";

            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = connectionTemp;
                command.CommandType = CommandType.Text;
                command.Parameters.AddWithValue("@DatabasePath", websiteAuditCrawlToCompare.DatabasePath);

                try
                {
                    connection.Open();
                    // A pooled connection may still have an earlier crawl attached as Compare.
                    using (SQLiteCommand detachCommand = connection.CreateCommand())
                    {
                        detachCommand.CommandText = "DETACH Compare";
                        try
                        {
                            // DETACH throws a SQLiteException when nothing is attached as Compare,
                            // so the error is ignored and the ATTACH below still runs.
                            detachCommand.ExecuteNonQuery();
                        }
                        catch (SQLiteException)
                        {
                        }
                    }
                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }

            return connection;
        }

        /// <summary>
        /// For example, if the current crawl has hashes {1,2,3} and the compared crawl has {2,3,4},
        /// the result holds 1 as New, 4 as Lost, and 2 and 3 as Found.
        /// </summary>
        public void Compare(WebsiteAuditCrawl websiteAuditCrawlToCompare)
        {
            using (SQLiteConnection connection = AttachDatabase(_websiteAuditCrawl, websiteAuditCrawlToCompare))
            {
                // Dropping the table before creating it removes the rows of any earlier
                // comparison, whatever crawl Id they carried.
                DeleteTable(connection);
                CreateTable(connection);

                InsertNewUrls(connection, websiteAuditCrawlToCompare);
                InsertLostUrls(connection, websiteAuditCrawlToCompare);
                InsertFoundUrls(connection, websiteAuditCrawlToCompare);
            }
        }

        private void InsertNewUrls(SQLiteConnection connection, WebsiteAuditCrawl websiteAuditCrawlToCompare)
        {
            // EXCEPT gives the hashes in the main UrlResource that are not in Compare.UrlResource;
            // the full rows are then read from the main table.
            string sql = @"
                SELECT UrlHash, URL, UrlType, HttpStatus, CrawlStatus, UrlSource, CrawlSource, IndexableStatus 
                FROM UrlResource 
                WHERE UrlHash IN ( SELECT UrlHash FROM UrlResource EXCEPT SELECT UrlHash FROM Compare.UrlResource)
            ";

            var results = connection.Query<UrlResourceCompareResult>(sql);
            InsertRecords(connection, results, websiteAuditCrawlToCompare.Id, UrlResourceCompareStatus.New);
        }

        private void InsertLostUrls(SQLiteConnection connection, WebsiteAuditCrawl websiteAuditCrawlToCompare)
        {
            // Rows are read from Compare.UrlResource, so Lost entries carry the compared crawl's
            // URL and status values.
            string sql2 = @"
                SELECT UrlHash, URL, UrlType, HttpStatus, CrawlStatus, UrlSource, CrawlSource, IndexableStatus 
                FROM Compare.UrlResource 
                WHERE UrlHash IN ( SELECT UrlHash FROM Compare.UrlResource EXCEPT SELECT UrlHash FROM UrlResource )
                ";
            var results2 = connection.Query<UrlResourceCompareResult>(sql2);
            InsertRecords(connection, results2, websiteAuditCrawlToCompare.Id, UrlResourceCompareStatus.Lost);
        }

        private void InsertFoundUrls(SQLiteConnection connection, WebsiteAuditCrawl websiteAuditCrawlToCompare)
        {
            // INTERSECT keeps the hashes present in both tables, but the columns come from the
            // main table, so Found rows show the current crawl's statuses.
            string sql = @"
                SELECT UrlHash, URL, UrlType, HttpStatus, CrawlStatus, UrlSource, CrawlSource, IndexableStatus 
                FROM UrlResource 
                WHERE UrlHash IN ( SELECT UrlHash FROM UrlResource INTERSECT SELECT UrlHash FROM Compare.UrlResource)
            ";

            var results = connection.Query<UrlResourceCompareResult>(sql);
            InsertRecords(connection, results, websiteAuditCrawlToCompare.Id, UrlResourceCompareStatus.Found);
        }

        /// <summary>
        /// Uses one parameterized INSERT, which Dapper runs once for each element of the parameter
        /// list, all inside one transaction so the batch commits together. An empty input inserts
        /// nothing.
        /// </summary>
        private void InsertRecords(SQLiteConnection connection, IEnumerable<UrlResourceCompareResult> urls, long websiteAuditCrawlId, UrlResourceCompareStatus status)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("INSERT INTO UrlResourceCompareResult");
            stringBuilder.Append("(UrlHash, URL, UrlType, HttpStatus, CrawlStatus, UrlSource, CrawlSource, IndexableStatus, WebsiteAuditCrawlId, Status)");
            stringBuilder.Append("VALUES ");
            stringBuilder.Append("(@UrlHash, @Url, @UrlType, @HttpStatus, @CrawlStatus, @UrlSource, @CrawlSource, @IndexableStatus, @WebsiteAuditCrawlId, @Status);");

            var parameters = new List<object>();

            foreach (var url in urls)
            {
                // The anonymous properties are named after the @ parameters. Enum values are cast
                // to int to fill the INTEGER columns.
                parameters.Add(new
                {
                    url.UrlHash,
                    url.Url,
                    UrlType = (int)url.UrlType,
                    url.HttpStatus,
                    CrawlStatus = (int)url.CrawlStatus,
                    UrlSource = (int)url.UrlSource,
                    CrawlSource = (int)url.CrawlSource,
                    IndexableStatus = (int)url.IndexableStatus,
                    WebsiteAuditCrawlId = websiteAuditCrawlId,
                    Status = (int)status
                });
            }

            using (var transaction = connection.BeginTransaction())
            {
                connection.Execute(stringBuilder.ToString(), parameters, transaction);
                transaction.Commit();
            }
        }

        private void CreateIndexes(SQLiteConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            {
                connection.Execute("CREATE INDEX IF NOT EXISTS index_UrlResourceCompareResult on UrlResourceCompareResult_UrlType_Status_HttpStatus_IndexableStatus (WebsiteAuditCrawlId, UrlType, Status, HttpStatus, IndexableStatus);");
                transaction.Commit();
            }
        }

        private void CreateTable(SQLiteConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            {
                // Id is INTEGER PRIMARY KEY, so SQLite assigns it as the rowid for each inserted
                // row.
                connection.Execute(@"CREATE TABLE IF NOT EXISTS UrlResourceCompareResult (
	                                    Id INTEGER PRIMARY KEY,
   	                                    Url TEXT,
   	                                    UrlHash INTEGER,
   	                                    WebsiteAuditCrawlId INTEGER,
   	                                    HttpStatus INTEGER,
   	                                    CrawlStatus INTEGER,
   	                                    UrlSource INTEGER,
   	                                    CrawlSource INTEGER,
   	                                    IndexableStatus INTEGER,
   	                                    UrlType INTEGER,
	                                    Status INTEGER
                                    );");
                transaction.Commit();
            }
        }

        private void DeleteTable(SQLiteConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            {
                connection.Execute(@"DROP TABLE IF EXISTS UrlResourceCompareResult");
                transaction.Commit();
            }
        }

        public void Dispose()
        {
        }
    }
}
