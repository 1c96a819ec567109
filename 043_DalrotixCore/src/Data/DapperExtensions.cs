/*
 * Extension methods on IDbConnection that run a Dapper command or scalar query and turn any
 * exception into a quiet result. The scalar forms return default(T); the execute forms return
 * nothing.
 */
using Dapper;
using System.Data;

namespace Dalrotix.Core.Data
{
    internal static class DapperExtensions
	{
		public static T ExecuteScalarSafe<T>(
			this IDbConnection cnn,
			string sql,
			object param = null,
			IDbTransaction? transaction = null,
			int? commandTimeout = null,
			CommandType? commandType = null)
		{
			try
			{
				return cnn.ExecuteScalar<T>(sql, param, transaction, commandTimeout, commandType);
			}
			catch
			{
				// Any failure ends here, whether from the SQL, the connection or converting the
				// value to T, so a caller cannot tell a failed query from a null or zero result.
				return default(T);
			}
		}

		public static T ExecuteScalarSafeTimed<T>(
			this IDbConnection cnn,
			string sql,
			object param = null,
			IDbTransaction? transaction = null,
			int? commandTimeout = null,
			CommandType? commandType = null)
		{
			try
			{
				// Blocks on the async call; a failure comes wrapped in an AggregateException,
				// which the bare catch below still takes.
				return cnn.ExecuteScalarAsync<T>(sql, param, transaction, commandTimeout, commandType).Result;
			}
			catch
			{
				return default(T);
			}
		}

		public static void ExecuteSafe(
			this IDbConnection cnn,
			string sql,
			object param = null,
			IDbTransaction? transaction = null,
			int? commandTimeout = null,
			CommandType? commandType = null)
		{
			try
			{
				cnn.Execute(sql, param, transaction, commandTimeout, commandType);
			}
			catch
			{
			}
		}

		public static void ExecuteSafeTimed(
			this IDbConnection cnn,
			string sql,
			object param = null,
			IDbTransaction? transaction = null,
			int? commandTimeout = null,
			CommandType? commandType = null)
		{
			try
			{
				cnn.Execute(sql, param, transaction, commandTimeout, commandType);
			}
			catch
			{
			}
		}
	}
}
