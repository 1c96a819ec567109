/*
 * Declares how robots.txt is located for a site root. The overload with a timeout flag defaults to
 * reporting no timeout.
 */
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Robots
{
    public interface IRobotsDotTextFinder
    {
        IRobotsDotText Find(Uri rootUri, IWebsiteAuditorConfiguration configuration = null);

        /// <summary>
        /// Unless overridden, this always sets timedOut to false and delegates to the two-argument
        /// Find.
        /// </summary>
        IRobotsDotText Find(Uri rootUri, IWebsiteAuditorConfiguration configuration, out bool timedOut)
        {
            timedOut = false;

            return Find(rootUri, configuration);
        }
    }
}
