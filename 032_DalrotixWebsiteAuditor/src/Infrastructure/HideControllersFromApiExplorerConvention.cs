/*
 * Hides the application, every controller and every action from API Explorer, so none of them
 * appear in generated API descriptions.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

internal sealed class HideControllersFromApiExplorerConvention : IApplicationModelConvention
{
    public void Apply(ApplicationModel application)
    {
        application.ApiExplorer.IsVisible = false;

        foreach (var controller in application.Controllers)
        {
            controller.ApiExplorer.IsVisible = false;

            foreach (var action in controller.Actions)
            {
                action.ApiExplorer.IsVisible = false;
            }
        }
    }
}
