/*
 * Returns the customer's version and the new version, with flags for an available update and a
 * forced update.
 */
namespace Dalrotix.License.Abstractions.Updates
{
    public class UpdateAvailableResponse
    {
        public string? CustomerVersion { get; set; }

        public string? NewVersion { get; set; }

        public bool UpdateAvailable { get; set; }

        public bool ForceUpdate { get; set; }
    }
}
