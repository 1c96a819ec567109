using System.Text.Json;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Stable, replayable iteration over a row-set source. Replaces the single-enumeration row
/// types (<c>IEnumerable&lt;T&gt;</c>, <c>IDataReader</c>) that would throw the moment a second
/// consumer — counting, materialisation, a second serialisation path — walked them. The four
/// production producers contract backings are rows materialised once at provider boundary
/// (<see cref="MaterialisedRowSource"/>), a two-pass streamed count (hits), a complete
/// one-pass export materialisation (the External URLs lane), or a bounded seek-over-view table
/// page (rate-limited URLs, RF3). Projections read
/// <see cref="WriteRows"/> and <see cref="Materialize"/>; nobody else touches the source.
/// </summary>
public interface IRowSource
{
	/// <summary>Column count, known before any row is read.</summary>
	int ColumnCount { get; }

	/// <summary>
	/// Estimated row count for batch sizing; used only as a best-effort initial capacity
	/// estimate, never to gate writing. This accounting is a reservation/concurrency/memory
	/// heuristic and is deliberately independent of the envelope codec's scalar-vs-container
	/// depth rule and of <c>JRS-H003 MaxJsonDepth</c>.
	/// </summary>
	int RowCount { get; }

	/// <summary>
	/// Writes one replayable UTF-8 <c>rows</c> property to the supplied envelope writer.
	/// Calling this again replays rows from the start; implementations holding a
	/// replayable reader or materialised table satisfy that contract. The codec supplies value
	/// serialisation behaviour; implementations do not reach for a static serialiser.
	/// </summary>
	void WriteRows(Utf8JsonWriter writer, JsonSerializerOptions options);

	/// <summary>
	/// Materialises the source as jagged rows of cell values. On a cold materialisation cache
	/// this is the first and only materialisation of the backing data, producing exactly one
	/// value per column, and later calls reuse the cached rows; <see cref="WriteRows"/> still
	/// serialises from the backing data independently.
	/// </summary>
	IReadOnlyList<IReadOnlyList<object?>> Materialize();
}
