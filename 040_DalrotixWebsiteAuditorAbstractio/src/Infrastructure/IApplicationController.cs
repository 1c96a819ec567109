/*
 * Contract with a single asynchronous call that stops the application.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

public interface IApplicationController
{
    public Task StopAsync();
}
