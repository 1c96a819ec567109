/*
 * Adds a URL list from a start URL and a file and returns an id that CheckProgressAsync takes.
 */
using System.Threading.Tasks;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.WebsiteAuditor.Abstractions.UrlLists;

public interface IUrlListExtractorBackgroundServiceController
{
    long AddUrlList(string startUrl, string filePath);
    Task<UrlSourceFile> CheckProgressAsync(long id);
    void Dispose();
}
