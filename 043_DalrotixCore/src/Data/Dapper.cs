/*
 * Wraps Dapper's SqlMapper execute calls as IDbConnection extension methods that swallow every
 * exception: the scalar variants return default(T) on failure and the void variants return
 * silently. The timed variants start a Stopwatch before the call and stop it afterwards. The
 * static class is itself named Dapper inside this namespace, which would hide the library's Dapper
 * namespace, so the using directive reaches the library through global::Dapper.
 */
using System;
using System.Data;
using System.Diagnostics;
using global::Dapper;

namespace Dalrotix.Core.Data
{
    internal static class Dapper
    {
        public static T ExecuteScalarSafe<T>(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                return SqlMapper.ExecuteScalar<T>(cnn, sql, param, transaction, commandTimeout, commandType);
            }
            catch(Exception ex)
            {
                // Any failure, such as a connection or SQL error, yields default(T): 0 for int,
                // null for reference types. A caller therefore sees the same value for a failure
                // as for a genuine zero or null result.
                return default(T);
            }
        }

        public static T ExecuteScalarSafeTimed<T>(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                var s = Stopwatch.StartNew();
                // The async call is blocked on with Wait, so a failure surfaces wrapped in an
                // AggregateException, which the catch below absorbs like any other exception.
                var t = SqlMapper.ExecuteScalarAsync<T>(cnn, sql, param, transaction, commandTimeout, commandType);
                t.Wait();
                s.Stop();

                t.Wait();
                return t.Result;
            }
            catch (Exception ex)
            {
                return default(T);
            }
        }

        public static void ExecuteSafe(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                SqlMapper.Execute(cnn, sql, param, transaction, commandTimeout, commandType);
            }
            catch (Exception ex)
            {
               
            }
        }

        public static void ExecuteSafeTimed(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            // The Stopwatch starts before the try, so it times failed calls as well as successful
            // ones.
            var s = Stopwatch.StartNew();
            try
            {
                SqlMapper.Execute(cnn, sql, param, transaction, commandTimeout, commandType);
            }
            catch (Exception ex)
            {

            }

            s.Stop();
        }
    }
}
