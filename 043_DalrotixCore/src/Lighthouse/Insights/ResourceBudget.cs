/*
 * Sums per-category counts and sizes for a crawled page and marks whether each category stays
 * within a performance budget. Apply first calls BuildResourceCountsAndSizes, which resets every
 * counter on the UrlResource and then adds the page's own document and each of its HTTP(S)
 * resources. Each resource goes into exactly one type bucket, and may also count toward
 * third-party. Apply then compares the summed size of each category with its budget limit and
 * stores one boolean per category.
 */
using System;
using System.Buffers;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Lighthouse.Insights;

internal static class ResourceBudget
{
	internal static void Apply(CrawledPage crawledPage, UrlResource urlResource, IWebsiteAuditorConfiguration configuration, PerformanceBudget performanceBudget)
	{
		// Must run before the comparisons, because they read the sizes this call has just rebuilt.
		BuildResourceCountsAndSizes(crawledPage, urlResource, configuration);
		// A flag is true when the size is at most the limit, so a size equal to the budget passes.
		// Only sizes are compared here; the transfer sizes are never checked against a budget.
		urlResource.PerformanceBudgetDocument = urlResource.DocumentsSize <= (decimal)performanceBudget.Document;
		urlResource.PerformanceBudgetStyleSheet = urlResource.StyleSheetsSize <= (decimal)performanceBudget.Stylesheet;
		urlResource.PerformanceBudgetScript = urlResource.ScriptsSize <= (decimal)performanceBudget.Script;
		urlResource.PerformanceBudgetImage = urlResource.ImagesSize <= (decimal)performanceBudget.Image;
		urlResource.PerformanceBudgetMedia = urlResource.MediaSize <= (decimal)performanceBudget.Media;
		urlResource.PerformanceBudgetFont = urlResource.FontSize <= (decimal)performanceBudget.Font;
		urlResource.PerformanceBudgetThirdParty = urlResource.ThirdPartySize <= (decimal)performanceBudget.ThirdParty;
		urlResource.PerformanceBudgetOther = urlResource.OtherSize <= (decimal)performanceBudget.Other;
		urlResource.PerformanceBudgetTotal = urlResource.TotalResourcesSize <= (decimal)performanceBudget.Total;
	}

	private static void BuildResourceCountsAndSizes(CrawledPage crawledPage, UrlResource urlResource, IWebsiteAuditorConfiguration configuration)
	{
		// Resetting first means calling this again on the same UrlResource recomputes the totals
		// instead of adding to old values.
		urlResource.TotalResources = 0;
		urlResource.TotalResourcesSize = 0m;
		urlResource.TotalResourcesTransferSize = 0m;

		urlResource.Documents = 0;
		urlResource.DocumentsSize = 0m;
		urlResource.DocumentsTransferSize = 0m;

		urlResource.StyleSheets = 0;
		urlResource.StyleSheetsSize = 0m;
		urlResource.StyleSheetsTransferSize = 0m;

		urlResource.Images = 0;
		urlResource.ImagesSize = 0m;
		urlResource.ImagesTransferSize = 0m;

		urlResource.Media = 0;
		urlResource.MediaSize = 0m;
		urlResource.MediaTransferSize = 0m;

		urlResource.Font = 0;
		urlResource.FontSize = 0m;
		urlResource.FontTransferSize = 0m;

		urlResource.Scripts = 0;
		urlResource.ScriptsSize = 0m;
		urlResource.ScriptsTransferSize = 0m;

		urlResource.Other = 0;
		urlResource.OtherSize = 0m;
		urlResource.OtherTransferSize = 0m;

		urlResource.ThirdParty = 0;
		urlResource.ThirdPartySize = 0m;
		urlResource.ThirdPartyTransferSize = 0m;

		// The page's own response is counted before the loop, so Documents and TotalResources
		// start at 1 even when the page has no resources.
		var bytes = crawledPage.ChromeRequestEntry.EncodedDataLength.ToKilobytes();
		var bytesTransferred = crawledPage.ChromeRequestEntry.TransferSize.ToKilobytes();
		urlResource.TotalResources++;
		urlResource.TotalResourcesSize += bytes;
		urlResource.TotalResourcesTransferSize += bytesTransferred;
		urlResource.Documents++;
		urlResource.DocumentsSize += bytes;
		urlResource.DocumentsTransferSize += bytesTransferred;

		foreach (var resource in crawledPage.Resources)
		{
			// Skips resources whose scheme does not begin with "http", such as data: or blob:
			// URIs; "https" still passes.
			if (!resource.Uri.Scheme.StartsWith("http", StringComparison.Ordinal))
			{
				continue;
			}

			// A reported size of 0 falls back to FileByteSize, so a resource with no encoded or
			// transferred size still adds its file size.
			var resourceBytes = (resource.EncodedFileSize is 0 ? resource.FileByteSize : resource.EncodedFileSize).ToKilobytes();
			var resourceBytesTransferred = (resource.TransferredFileSize is 0 ? resource.FileByteSize : resource.TransferredFileSize).ToKilobytes();
			urlResource.TotalResources++;
			urlResource.TotalResourcesSize += resourceBytes;
			urlResource.TotalResourcesTransferSize += resourceBytesTransferred;

			// Image and ImageSet share one bucket, and any type not listed here goes to Other.
			switch (resource.ChromeRequestEntry.Type)
			{
				case PuppeteerSharp.ResourceType.Document:
					urlResource.Documents++;
					urlResource.DocumentsSize += resourceBytes;
					urlResource.DocumentsTransferSize += resourceBytesTransferred;
					break;
				case PuppeteerSharp.ResourceType.StyleSheet:
					urlResource.StyleSheets++;
					urlResource.StyleSheetsSize += resourceBytes;
					urlResource.StyleSheetsTransferSize += resourceBytesTransferred;
					break;
				case PuppeteerSharp.ResourceType.Image:
				case PuppeteerSharp.ResourceType.ImageSet:
					urlResource.Images++;
					urlResource.ImagesSize += resourceBytes;
					urlResource.ImagesTransferSize += resourceBytesTransferred;
					break;
				case PuppeteerSharp.ResourceType.Media:
					urlResource.Media++;
					urlResource.MediaSize += resourceBytes;
					urlResource.MediaTransferSize += resourceBytesTransferred;
					break;
				case PuppeteerSharp.ResourceType.Font:
					urlResource.Font++;
					urlResource.FontSize += resourceBytes;
					urlResource.FontTransferSize += resourceBytesTransferred;
					break;
				case PuppeteerSharp.ResourceType.Script:
					urlResource.Scripts++;
					urlResource.ScriptsSize += resourceBytes;
					urlResource.ScriptsTransferSize += resourceBytesTransferred;
					break;
				default:
					urlResource.Other++;
					urlResource.OtherSize += resourceBytes;
					urlResource.OtherTransferSize += resourceBytesTransferred;
					break;
			}

			// Third-party counting is in addition to the type bucket. A host is first-party if it
			// matches the page host exactly (ordinal, case-sensitive) or, when RootDomainUrl is
			// set, ends with it. For example, with RootDomainUrl "example.com", "cdn.example.com"
			// is first-party.
			if (!string.Equals(resource.Uri.Host, crawledPage.Uri.Host, StringComparison.Ordinal) &&
				false == (configuration.RootDomainUrl.IsNotNullOrEmpty() &&
				resource.Uri.Host.EndsWith(configuration.RootDomainUrl, StringComparison.Ordinal)))
			{
				urlResource.ThirdParty++;
				urlResource.ThirdPartySize += resourceBytes;
				urlResource.ThirdPartyTransferSize += resourceBytesTransferred;
			}
		}
	}
}
