using System.Data;
using Dapper;
using Dalrotix.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.UserAgents;

/// <summary>
/// Seeds the built-in desktop and mobile user agents into the UserAgent table, so the user-agent
/// pickers have them before Settings is opened. A preset already stored is left as it is.
/// </summary>
public sealed class InitUserAgentBuilderCommand : IDatabaseCommand
{
    private static readonly UserAgent[] Presets =
    [
        new() { Name = "Dalrotix Desktop", Value = WebsiteAuditorConstants.DalrotixDesktopUserAgent, IsMobile = false, IsDefault = true },
        new() { Name = "Dalrotix Mobile", Value = WebsiteAuditorConstants.DalrotixMobileUserAgent, IsMobile = true, IsDefault = true }
    ];

    public void Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        foreach (var preset in Presets)
        {
            connection.Execute(
                sql: "INSERT INTO UserAgent (IsMobile, Name, Value, IsDefault, ChromeDeviceName) " +
                     "SELECT @IsMobile, @Name, @Value, @IsDefault, @ChromeDeviceName " +
                     "WHERE NOT EXISTS (SELECT 1 FROM UserAgent WHERE Value = @Value)",
                param: preset,
                transaction: transaction);
        }
    }
}
