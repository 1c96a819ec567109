/*
 * Immutable pairing of read frontier entries with a long last-id position.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Crawler.Frontier;

public readonly record struct FrontierReadBatch(IReadOnlyList<FrontierEntry> Entries, long LastId);
