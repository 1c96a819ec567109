/*
 * Contract whose one member asynchronously stops the application.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

public interface IApplicationController
{
    Task StopAsync();
}
