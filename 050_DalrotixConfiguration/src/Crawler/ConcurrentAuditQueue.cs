/*
 * Two JSON-serializable options for the order in which concurrent audits are queued.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Configuration.Crawler;

[JsonConverter(typeof(JsonStringEnumMemberConverter<ConcurrentAuditQueue>))]
public enum ConcurrentAuditQueue
{
	FirstInFirstOut,
	NextBasedOnAvailableThreads
}
