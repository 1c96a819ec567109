/*
 * Reports whether the machine has internet access by asking ProxyChecker for the public IP address
 * on a worker task, while the caller blocks until the task finishes or 35 seconds pass. A
 * non-empty address counts as connected and a null or empty one as disconnected. Every exception
 * path, including the timeout, reports connected instead, and only exceptions other than the
 * disposed cases are logged.
 */
using System;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Core.Networking.ProxyCheck;

namespace Dalrotix.Core.Networking;

public class InternetConnectivityVerifier
{
    public static bool TryToDetectInternetConnectionStatus(ILokiLogger logger)
    {
        try
        {
            using var timeout = new CancellationTokenSource();
            // 35 * 1000 ms is 35 seconds. The token given to Task.Run only stops the task from
            // starting, and the one given to Wait only stops the waiting, so a request already in
            // flight keeps running.
            timeout.CancelAfter(TimeSpan.FromMilliseconds(35 * 1000));

            var task = Task.Run(async () =>
            {
                using var proxyChecker = new ProxyChecker(StaticServiceProvider.Common.DalrotixConfig, logger);
                var ipAddress = await proxyChecker.GetIpAddressAsync().ConfigureAwait(false);
                // GetIpAddressAsync returns null instead of throwing when the request fails, so a
                // failed lookup ends up here as false rather than in a catch.
                return !string.IsNullOrEmpty(ipAddress);
            }, timeout.Token);

            // Synchronously wait for the task to complete or be canceled
            task.Wait(timeout.Token);
            return task.Result;
        }
        catch (ObjectDisposedException)
        {
            // Ignore - indicates a normal, successful connection
            return true;
        }
        catch(AggregateException ae) when (ae.InnerException is ObjectDisposedException)
        {
            // Ignore - indicates a normal, successful connection
            return true;
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Error while checking internet connection");
        }

        // Reached only after an unexpected exception, which is logged and still treated as
        // connected.
        return true;
    }
}
