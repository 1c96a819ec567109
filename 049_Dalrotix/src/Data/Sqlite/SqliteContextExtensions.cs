/*
 * Registers IDapperDatabaseContext as transient, so each resolution builds a new
 * SqliteDbDatabaseContext from the container's Serilog logger and the single options instance
 * passed here.
 */
using Microsoft.Data.Sqlite;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Data;
using Dalrotix.Data.Sqlite;

namespace Dalrotix.Data.Sqlite;

public static class SqliteContextExtensions
{
    public static IServiceCollection AddSqliteDbContext(this IServiceCollection services, DatabaseContextOptions options)
    {
        services.AddTransient<IDapperDatabaseContext>(sp =>
            new SqliteDbDatabaseContext(sp.GetRequiredService<Serilog.ILogger>(), options));

        return services;
    }
}
