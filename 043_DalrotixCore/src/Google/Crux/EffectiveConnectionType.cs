/*
 * Lists connection speeds, from Offline through Slow2G to Regular4G.
 */
namespace Dalrotix.Core.Google.Crux
{
    internal enum EffectiveConnectionType
    {
        Offline,
        Slow2G,
        Regular2G,
        Regular3G,
        Regular4G
    }
}
