/*
 * Exposes the URL list extractor over HTTP. Add passes a start URL and file path to the background
 * service controller and returns the id it gives back. CheckProgress reads an id from the request
 * model and returns that extraction's current state.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.UrlList.Models;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Abstractions.UrlLists;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Api.Internal;

public class UrlExtractorController : BaseController
{
    private readonly IUrlListExtractorBackgroundServiceController _urlListExtractorBackgroundServiceController;

    /// <summary>
    /// The service is resolved from a scope that is disposed when the constructor finishes. The
    /// resolved instance is still kept in the field and used by later requests.
    /// </summary>
    public UrlExtractorController(IServiceScopeFactory serviceScopeFactory)
    {
        using var serviceScope = serviceScopeFactory.CreateScope();
        _urlListExtractorBackgroundServiceController = serviceScope.ServiceProvider.GetRequiredService<IUrlListExtractorBackgroundServiceController>();
    }

    [HttpPost]
    public IActionResult Add([FromBody] AddUrlListExtractorRequest urlListExtractorRequest)
    {
        var urlSourceFileId = _urlListExtractorBackgroundServiceController?.AddUrlList(urlListExtractorRequest.StartUrl, urlListExtractorRequest.FilePath);
        return Json(urlSourceFileId);
    }

    [HttpGet]
    public async Task<IActionResult> CheckProgress()
    {
        var urlListExtractorRequest = GetModel<UrlExtractorRequest>();
        var urlSourceFile = await _urlListExtractorBackgroundServiceController.CheckProgressAsync(urlListExtractorRequest.Id);
        return Json(urlSourceFile);
    }
}
