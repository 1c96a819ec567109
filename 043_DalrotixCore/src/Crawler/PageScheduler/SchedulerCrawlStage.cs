namespace Dalrotix.Core.Crawler.PageScheduler;

public enum SchedulerCrawlStage
{
	Web = 0,
	XmlSitemap = 10, // distance of 10 from web, so that source can be identified through url hash
	GoogleAnalytics = 20,
	GoogleSearchConsole = 30,
	/// <summary>
	/// A further stage would take 50 to keep the spacing of ten.
	/// </summary>
	UrlList = 40
}
