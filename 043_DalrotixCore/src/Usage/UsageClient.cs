/*
 * Resolves the SubscriptionLicense from the IoC container when constructed and keeps it for the
 * instance's lifetime.
 */
using System.Timers;
using Dalrotix.License.Abstractions.Subscription;

namespace Dalrotix.Core.Usage
{
    internal class UsageClient
    {
        private SubscriptionLicense _license;

        public UsageClient()
        {
            _license = IoC.Resolve<SubscriptionLicense>();
        }

        public void Start()
        {
        }

        private void SendData()
        {
        }
    }
}
