using System.Timers;
using Dalrotix.Common.Licensing;

namespace Dalrotix.Core.Usage
{
    internal class UsageClient
    {
        private SubscriptionLicense _license;

        public UsageClient()
        {
            // The license is resolved from the container once, at construction.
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
