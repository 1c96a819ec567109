/*
 * The row shape GetBlockedHosts returns; Reason is null when the stored text is missing or does
 * not parse.
 */
namespace Dalrotix.Core.Crawler.Scheduling;

public record BlockedExternalHostEntry(long HostHash, string Host, int ErrorCount, BlockedExternalHostReason? Reason);
