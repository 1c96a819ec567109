using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.Core.Api.Reports;

/// <summary>
/// Read/write the on-disk JSON report cache that lives next to the audit's SQLite file.
///
/// Layout (under the audit's data directory):
///   {dataDir}/json/v{n}/{report}.json
///
/// Schema-version bumps create a sibling directory (v2/, etc.); older version directories are left in
/// place. This means an old binary and a new binary can coexist without serving each other's files.
/// </summary>
public sealed class ReportJsonFileStore
{
    /// <summary>
    /// Selects the v{n} directory that reads and writes default to; raising it makes IsFresh miss
    /// every file in the old directory, so every report is rebuilt under the new one.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    // Minified output.
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = false,
        SkipValidation = false,
    };

    /// <summary>
    /// Result of a cheap header probe over an envelope document.
    /// </summary>
    private enum HeaderScanResult
    {
        Fresh,
        Stale,
        Incomplete,
    }

    private readonly Func<string, string> _resolveDataDirectory;
    /// <summary>
    /// Memoises the resolver per audit UUID, compared case-insensitively, so "ABC" and "abc" share
    /// one data directory and the callback runs roughly once per audit rather than on every path
    /// lookup.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _dataDirectoryCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// How much of a file <see cref="IsFresh"/> probes first. Sized to span the audit-identity block that
    /// the builder serialises before the oversized bodies (see <c>ReportJsonBuilder.SerializeReport</c>).
    /// </summary>
    private const int InitialHeaderProbeBytes = 8 * 1024;

    /// <summary>
    /// Upper bound for <see cref="IsFresh"/>'s probe ramp. An envelope whose header cannot be resolved
    /// within this budget is treated as stale and rebuilt, so the freshness cost stays bounded regardless
    /// of file size.
    /// </summary>
    private const int MaxHeaderProbeBytes = 256 * 1024;

    public ReportJsonFileStore(Func<string, string> resolveDataDirectoryForAudit)
    {
        _resolveDataDirectory = resolveDataDirectoryForAudit ?? throw new ArgumentNullException(nameof(resolveDataDirectoryForAudit));
    }

    public string GetReportRoot(string auditUuid)
    {
        var root = _dataDirectoryCache.GetOrAdd(auditUuid, _resolveDataDirectory);
        return Path.Combine(root, "json");
    }

    public string GetVersionRoot(string auditUuid, int schemaVersion = CurrentSchemaVersion)
        => Path.Combine(GetReportRoot(auditUuid), $"v{schemaVersion}");

    public string GetJsonFilePath(string auditUuid, string report, int schemaVersion = CurrentSchemaVersion)
        => Path.Combine(GetVersionRoot(auditUuid, schemaVersion), report + ".json");

    public bool Exists(string auditUuid, string report)
        => File.Exists(GetJsonFilePath(auditUuid, report));

    /// <summary>
    /// Write the document under {report}.json atomically (write to .tmp then rename).
    /// </summary>
    public async Task WriteAtomicAsync(
        string auditUuid,
        string report,
        JsonDocument document,
        CancellationToken ct)
    {
        var (target, tempPath) = PrepareWritePaths(auditUuid, report);
        // Set only after the rename succeeds, so a failure or cancellation at any earlier step
        // deletes the temp file and leaves any previous target untouched.
        var renamed = false;
        try
        {
            // The stream and writer are disposed before the move; the rename would otherwise race
            // an open handle that still owns the temp file.
            await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            await using (var writer = new Utf8JsonWriter(fs, WriterOptions))
            {
                document.WriteTo(writer);
                await writer.FlushAsync(ct).ConfigureAwait(false);
                await fs.FlushAsync(ct).ConfigureAwait(false);
            }

            // The target only ever holds a complete document, because readers see either the old
            // file or the new one once the rename lands.
            File.Move(tempPath, target, overwrite: true);
            renamed = true;
        }
        finally
        {
            if (!renamed) TryDeleteTemp(tempPath);
        }
    }

    /// <summary>
    /// Write pre-serialised UTF-8 JSON atomically (write to .tmp then rename). Used by the eager build
    /// path, which serialises the whole bundle to a byte array with <c>JsonSerializer.SerializeToUtf8Bytes</c>
    /// — a single contiguous allocation (and the Large Object Heap) instead of the <see cref="MemoryStream"/>
    /// round trip.
    /// </summary>
    public async Task WriteAtomicAsync(
        string auditUuid,
        string report,
        ReadOnlyMemory<byte> utf8Json,
        CancellationToken ct)
    {
        var (target, tempPath) = PrepareWritePaths(auditUuid, report);
        var renamed = false;
        try
        {
            await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await fs.WriteAsync(utf8Json, ct).ConfigureAwait(false);
                await fs.FlushAsync(ct).ConfigureAwait(false);
            }

            File.Move(tempPath, target, overwrite: true);
            renamed = true;
        }
        finally
        {
            if (!renamed) TryDeleteTemp(tempPath);
        }
    }

    /// <summary>
    /// Write any serialisable model atomically (write to .tmp then rename). The model is serialised
    /// in one step by <see cref="JsonSerializer.SerializeAsync{T}(Stream, T, JsonSerializerOptions, CancellationToken)"/>,
    /// skipping the <see cref="System.Text.Json.Nodes.JsonObject"/> tree (which allocates a node per property)
    /// that the <see cref="JsonDocument"/> overload requires. Used by the eager build path.
    /// </summary>
    public async Task WriteAtomicAsync<T>(
        string auditUuid,
        string report,
        T envelope,
        JsonSerializerOptions options,
        CancellationToken ct)
    {
        var (target, tempPath) = PrepareWritePaths(auditUuid, report);
        var renamed = false;
        try
        {
            await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(fs, envelope, options, ct).ConfigureAwait(false);
                await fs.FlushAsync(ct).ConfigureAwait(false);
            }

            File.Move(tempPath, target, overwrite: true);
            renamed = true;
        }
        finally
        {
            if (!renamed) TryDeleteTemp(tempPath);
        }
    }

    private static void TryDeleteTemp(string tempPath)
    {
        try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* ignore */ }
    }

    /// <summary>
    /// Resolve the final and temporary paths for an atomic write, creating the destination directory if
    /// needed. The temporary file lives next to the target so <see cref="File.Move(string, string, bool)"/>
    /// stays a same-volume rename.
    /// </summary>
    private (string target, string tempPath) PrepareWritePaths(string auditUuid, string report)
    {
        var target = GetJsonFilePath(auditUuid, report);
        // A fresh GUID per write keeps two concurrent writers of the same report from sharing a
        // temp file; the last rename wins.
        var tempPath = $"{target}.{Guid.NewGuid():N}.tmp";
        var dir = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        return (target, tempPath);
    }

    /// <summary>
    /// Read the on-disk document for the given report, or null if missing.
    /// </summary>
    public async Task<JsonDocument?> ReadAsync(string auditUuid, string report, CancellationToken ct)
    {
        var path = GetJsonFilePath(auditUuid, report);
        if (!File.Exists(path)) return null;
        // FileShare.Delete lets a concurrent writer's rename replace the file while this read
        // still holds the old contents.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, useAsync: true);
        return await JsonDocument.ParseAsync(fs, cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Read the on-disk envelope as raw UTF-8 bytes, or null if the file is missing. Lets a caller serve
    /// the envelope without parsing it into a <see cref="JsonDocument"/> — the bytes are streamed
    /// straight through.
    /// </summary>
    public async Task<ReadOnlyMemory<byte>?> ReadBytesAsync(string auditUuid, string report, CancellationToken ct)
    {
        var path = GetJsonFilePath(auditUuid, report);
        if (!File.Exists(path)) return null;
        return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Cheap freshness check: returns true when the file exists, parses, and its
    /// header (schemaVersion + audit.auditUuid) matches the expected values.
    ///
    /// Envelopes are minified and can be large, but the header fields the builder serialises first
    /// (<c>schemaVersion</c>, then <c>audit</c>) sit within the first few KB of the document. Rather than
    /// materialising the whole document we open a small <see cref="FileStream"/>, read a bounded leading
    /// window, and let a streaming <see cref="Utf8JsonReader"/> resolve just those two properties —
    /// skipping the oversized <c>datasets</c>/<c>report</c> bodies without allocating them.
    /// </summary>
    public bool IsFresh(string auditUuid, string report, int expectedSchemaVersion = CurrentSchemaVersion)
    {
        var path = GetJsonFilePath(auditUuid, report, expectedSchemaVersion);
        if (!File.Exists(path)) return false;

        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // The probe window starts at 8 KB and doubles up to 256 KB: 8, 16, 32, 64, 128, 256,
            // so there are at most six passes.
            var buffer = InitialHeaderProbeBytes;
            while (true)
            {
                var rented = ArrayPool<byte>.Shared.Rent(buffer);
                try
                {
                    // Each pass rescans from the start because the reader is rebuilt with default
                    // state rather than resumed.
                    fs.Position = 0;
                    var read = ReadUpTo(fs, rented);
                    // A short read means the whole file fits in the window, so a truncated parse
                    // can be judged final instead of widened.
                    var isFinalBlock = read < rented.Length;
                    var result = ScanHeader(rented.AsSpan(0, read), auditUuid, expectedSchemaVersion, isFinalBlock);
                    if (result != HeaderScanResult.Incomplete) return result == HeaderScanResult.Fresh;
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(rented);
                }

                // Once the cap has been tried without resolving the header, the file counts as
                // stale.
                if (buffer >= MaxHeaderProbeBytes) return false;
                buffer = Math.Min(buffer * 2, MaxHeaderProbeBytes);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Read into the buffer until it is full or the stream is exhausted, returning the byte count. Unlike a
    /// single <see cref="Stream.Read(byte[], int, int)"/> call, this guarantees that a filled buffer signals
    /// "the file is longer than the probe window" rather than a transient short read.
    /// </summary>
    private static int ReadUpTo(Stream stream, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0) break;
            total += read;
        }

        return total;
    }

    /// <summary>
    /// Wraps <see cref="Scan"/> to translate JSON failures into <see cref="HeaderScanResult"/>:
    /// when the caller reports that no further bytes follow the probe, a malformed or truncated document
    /// is definitively stale; otherwise it is treated as incomplete so the caller can widen the window.
    /// </summary>
    private static HeaderScanResult ScanHeader(ReadOnlySpan<byte> utf8Json, string auditUuid, int expectedSchemaVersion, bool isFinalBlock)
    {
        try
        {
            var result = Scan(utf8Json, auditUuid, expectedSchemaVersion, isFinalBlock);
            // An incomplete result when there are no more bytes cannot improve, so it is reported
            // as stale.
            return result == HeaderScanResult.Incomplete && isFinalBlock ? HeaderScanResult.Stale : result;
        }
        catch (JsonException)
        {
            return isFinalBlock ? HeaderScanResult.Stale : HeaderScanResult.Incomplete;
        }
    }

    /// <summary>
    /// Walks the envelope head with a forward-only <see cref="Utf8JsonReader"/>, capturing just
    /// <c>schemaVersion</c> and <c>audit.auditUuid</c>. Top-level values that are not either skip their
    /// subtree without allocating, so the oversized <c>datasets</c> body costs nothing beyond the
    /// (already-returned) buffer.
    /// </summary>
    private static HeaderScanResult Scan(ReadOnlySpan<byte> utf8Json, string auditUuid, int expectedSchemaVersion, bool isFinalBlock)
    {
        var reader = new Utf8JsonReader(utf8Json, isFinalBlock, state: default);
        if (!reader.Read()) return HeaderScanResult.Incomplete;
        // A document whose root is not an object cannot carry the header and is stale.
        if (reader.TokenType != JsonTokenType.StartObject) return HeaderScanResult.Stale;

        var sawSchema = false;
        var sawAudit = false;
        var auditFresh = false;
        while (true)
        {
            if (!reader.Read()) return HeaderScanResult.Incomplete;
            // Anything that is not a depth-1 property name is skipped without being inspected.
            if (reader.TokenType != JsonTokenType.PropertyName || reader.CurrentDepth != 1)
            {
                // A value we haven't matched yet — skip it (and any nested containers) wholesale.
                if (!reader.TrySkip()) return HeaderScanResult.Incomplete;
                continue;
            }

            if (reader.ValueTextEquals("schemaVersion"u8))
            {
                if (!reader.Read()) return HeaderScanResult.Incomplete;
                if (reader.TokenType != JsonTokenType.Number || !reader.TryGetInt32(out var v)) return HeaderScanResult.Stale;
                // A version mismatch is decisive at once; the audit block does not need to be
                // reached.
                if (v != expectedSchemaVersion) return HeaderScanResult.Stale;
                sawSchema = true;
            }
            else if (reader.ValueTextEquals("audit"u8))
            {
                if (!reader.Read()) return HeaderScanResult.Incomplete;
                if (reader.TokenType != JsonTokenType.StartObject) return HeaderScanResult.Stale;

                // The returned result is Fresh or Stale, or Incomplete when the window ended
                // inside the audit object.
                var match = TryMatchAuditUuid(ref reader, auditUuid);
                if (match == HeaderScanResult.Incomplete) return HeaderScanResult.Incomplete;

                sawAudit = true;
                auditFresh = match == HeaderScanResult.Fresh;
            }
            else if (!reader.Read() || !reader.TrySkip())
            {
                return HeaderScanResult.Incomplete;
            }

            // Stops once both fields are seen, so later large bodies are never read.
            if (sawSchema && sawAudit) break;
        }

        return sawSchema && auditFresh ? HeaderScanResult.Fresh : HeaderScanResult.Stale;
    }

    /// <summary>
    /// Called with the reader positioned on the first token inside a depth-1 <c>audit</c> object; scans
    /// its depth-2 properties for <c>auditUuid</c> and reports whether the value matches.
    /// </summary>
    private static HeaderScanResult TryMatchAuditUuid(ref Utf8JsonReader reader, string auditUuid)
    {
        while (true)
        {
            if (!reader.Read()) return HeaderScanResult.Incomplete;
            // An audit object without auditUuid makes the file stale.
            if (reader.TokenType == JsonTokenType.EndObject) return HeaderScanResult.Stale;
            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                if (!reader.TrySkip()) return HeaderScanResult.Incomplete;
                continue;
            }

            var isAuditUuid = reader.CurrentDepth == 2 && reader.ValueTextEquals("auditUuid"u8);
            if (!reader.Read()) return HeaderScanResult.Incomplete;
            if (isAuditUuid)
            {
                if (reader.TokenType != JsonTokenType.String
                    || !string.Equals(reader.GetString(), auditUuid, StringComparison.OrdinalIgnoreCase))
                {
                    return HeaderScanResult.Stale;
                }

                return HeaderScanResult.Fresh;
            }

            // Running out of bytes while skipping a nested value leaves the result undecided.
            if (!reader.TrySkip()) break;
        }

        return HeaderScanResult.Incomplete;
    }

    /// <summary>
    /// Delete the entire JSON tree for the given audit (used when a post-process is re-run).
    /// </summary>
    public void DeleteAll(string auditUuid)
    {
        var root = GetReportRoot(auditUuid);
        // Removes every schema-version directory for the audit, not just the current one.
        if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
    }

    /// <summary>
    /// Within the given schema-version directory, delete any report file whose name is not in
    /// <paramref name="knownReports"/>, plus any leftover temporary files.
    /// </summary>
    public void PruneStale(string auditUuid, IEnumerable<string> knownReports, int schemaVersion = CurrentSchemaVersion)
    {
        var dir = GetVersionRoot(auditUuid, schemaVersion);
        if (!Directory.Exists(dir)) return;

        // Matching is case-insensitive, so a file whose name differs only in case from a known
        // slug is kept.
        var known = new HashSet<string>(knownReports, StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            if (!known.Contains(name))
            {
                try { File.Delete(file); }
                catch { /* best-effort */ }
            }
        }

        // Stray .tmp files left behind by a crashed writer.
        foreach (var tmp in Directory.EnumerateFiles(dir, "*.tmp"))
        {
            try { File.Delete(tmp); }
            catch { /* best-effort */ }
        }
    }
}
