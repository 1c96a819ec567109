/*
 * Manages a SavedQuery table in a SQLite database and fills it with the results of query types.
 * CreateSavedQueriesTable drops and recreates the table, while AddSavedQueriesTable creates it
 * only when it is missing. SyncSavedQueries makes sure the table exists and reads the names
 * already stored. For each type not yet saved, it creates an instance, invokes its public Execute
 * with a connection and transaction, and stores the result under the type's full name. All saves
 * in one sync share a single transaction that is committed at the end; a type that throws is
 * skipped and the loop carries on.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalrotix.Core.Data
{
    internal static class ProcessSaveQueries
    {
        public static bool CreateSavedQueriesTable(IProcessDatabaseSession databaseSession)
        {
            return databaseSession.WithConnection(connection =>
            {
                // Check if exists.
                var exists = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM sqlite_master WHERE type='table' AND name='SavedQuery'") > 0;

                // Dropping the table discards every previously saved query row before the empty
                // table is recreated.
                if (exists)
                {
                    connection.Execute("DROP TABLE SavedQuery");
                }

                connection.Execute(@"CREATE TABLE SavedQuery (
                                        ID INTEGER PRIMARY KEY AUTOINCREMENT,
                                        QueryName TEXT,
                                        SerializedData TEXT
                                    );");

                return true;
            }
           );
        }

        public static bool AddSavedQueriesTable(IProcessDatabaseSession databaseSession)
        {
            return databaseSession.WithConnection(connection =>
            {
                // Check if exists.
                var exists = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM sqlite_master WHERE type='table' AND name='SavedQuery'") > 0;

                // Existence is checked first, so repeated calls leave an existing table and its
                // rows untouched.
                if (!exists)
                {
                    connection.Execute(@"CREATE TABLE SavedQuery (
                                        ID INTEGER PRIMARY KEY AUTOINCREMENT,
                                        QueryName TEXT,
                                        SerializedData TEXT
                                    );");
                }

                return true;
            }
           );
        }

        public static void SyncSavedQueries(ProcessDatabaseSession databaseSession, List<Type> types)
        {
            AddSavedQueriesTable(databaseSession);
            // The names are read once, before the loop. A type that appears twice in types is
            // therefore executed and saved twice.
            var existingQueries = databaseSession.WithConnection(connection => connection.Query<string>("SELECT QueryName FROM SavedQuery").ToList());

            // This method opens its own SQLiteConnection from the session's connection string
            // instead of going through WithConnection. It keeps that connection open for the whole
            // loop, so every Execute call and every save runs in the one transaction below.
            using (var connection = new System.Data.SQLite.SQLiteConnection(databaseSession.ConnectionString))
            {
                connection.Open();

                using (var transaction = connection.BeginTransaction())
                {
                    // The condition is equivalent to i < types.Count. With an empty list the loop
                    // body never runs, and an empty transaction is committed.
                    for (var i=0; i <= types.Count-1; i++)
                    {
                        var type = types[i];

                        try
                        {
                            var fullName = type.FullName;

                            if (existingQueries.Contains(fullName))
                            {
                                continue;
                            }
                            // Activator.CreateInstance needs a public parameterless constructor.
                            // GetMethod returns null when there is no public Execute, and the
                            // Invoke call then throws. Either failure lands in the empty catch,
                            // and that type is skipped.
                            var ctor = Activator.CreateInstance(type);
                            var execute = type.GetMethod("Execute");

                            object result = null; result = execute.Invoke(ctor, new object[] { connection, transaction });

                            // A null result is replaced with an empty object, so SaveQueryData
                            // still receives a non-null value for this type.
                            if (result == null)
                            {
                                result = new object();
                            }

                            DatabaseSession.SaveQueryData(connection, transaction, result, fullName);
                        }
                        catch (Exception ex)
                        {

                        }
                    }

                    // This single commit covers every type saved in this sync.
                    transaction?.Commit();
                }

               connection?.Close();
            }
        }

        /// <summary>
        /// Returns true when type is assignable to inter. It also returns true when inter is an
        /// open generic interface definition that type implements in closed form. For example,
        /// typeof(List&lt;int&gt;) tested against typeof(IEnumerable&lt;&gt;) fails
        /// IsAssignableFrom, but matches through IEnumerable&lt;int&gt;.GetGenericTypeDefinition().
        /// </summary>
        public static bool DoesTypeSupportInterface(Type type, Type inter)
        {
            if (inter.IsAssignableFrom(type))
            {
                return true;
            }
            if (type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == inter))
            {
                return true;
            }
            
            return false;
        }
    }
}
