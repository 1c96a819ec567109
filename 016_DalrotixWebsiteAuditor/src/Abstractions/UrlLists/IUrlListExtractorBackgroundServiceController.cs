/*
 * AddUrlList returns a long, and CheckProgressAsync takes a long id and may yield null. Dispose is
 * a plain member rather than IDisposable, so a using statement cannot dispose this type.
 */
#nullable enable
using System.Threading.Tasks;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.WebsiteAuditor.Abstractions.UrlLists;

public interface IUrlListExtractorBackgroundServiceController
{
	public long AddUrlList(string startUrl, string filePath);
	public Task<UrlSourceFile?> CheckProgressAsync(long id);
	public void Dispose();
}
