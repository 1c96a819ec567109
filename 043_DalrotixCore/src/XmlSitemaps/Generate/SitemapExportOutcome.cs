using System.Threading;

namespace Dalrotix.Core.XmlSitemaps.Generate
{
    internal static class SitemapExportOutcome
    {
        // Runs the generator and turns the first reported error into an exception, unless the export was cancelled.
        internal static string GenerateOrThrow(System.Action<System.Action<string>> subscribeErrored, System.Func<string> generate, CancellationToken cancellationToken)
        {
            string firstError = null;
            // Only the first message is kept, because later errors are often knock-on failures
            // from the first.
            subscribeErrored(message =>
            {
                if (firstError == null)
                {
                    firstError = message;
                }
            });

            var outcome = generate();

            // The token is checked after generate returns, so errors raised by a cancellation are
            // not thrown.
            if (firstError != null && !cancellationToken.IsCancellationRequested)
            {
                throw new InvalidOperationException(firstError);
            }

            return outcome;
        }
    }
}
