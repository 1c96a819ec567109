using Dalrotix.Core.Processing;
using System;

namespace Dalrotix.Core.Crawler.PageScheduler;

public partial class PageSchedulerRedisCache : IProcessScheduler, IPageScheduler, IDisposable
{
}
