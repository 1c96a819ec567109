/*
 * Find takes a root Uri and an optional configuration, which defaults to null, and returns an
 * IRobotsDotText for that root.
 */
using Dalrotix.Common;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Http;
using System;
using System.Data.SQLite;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    internal interface IRobotsDotTextFinder
    {
        IRobotsDotText Find(Uri rootUri, IWebsiteAuditorConfiguration configuration = null);
    }
}
