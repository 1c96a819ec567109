/*
 * Produces SQLite text for the UrlHints table, whose Hints column holds the bitfield bytes laid
 * out as in UrlHintsService.SetHint. One statement finds URLs with a given hint bit set, and the
 * other inserts many rows at once.
 */
using System.Buffers;
using System.Globalization;
using Serilog;
using Dalrotix.Common.Strings;
using Dalrotix.Core.Hints.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using ZLinq;

using static Dalrotix.Core.Hints.Analysis.HintIndexManager;

// ReSharper disable StringLiteralTypo

namespace Dalrotix.Core.Hints.Urls;

public static class UrlHintsSqlBuilder
{
    public static string SelectSql(int hintIndex)
    {
        var (byteIndex, bitMask) = GetHintMask(hintIndex);

        // SQLite substr is 1-based, hence byteIndex + 1. hex yields two digits, and instr minus
        // one turns each back into 0 to 15, which rebuilds the byte's value before masking; hint
        // 10 reads the second byte with mask 4.
        return $"""
                SELECT Url
                FROM UrlResource
                    INNER JOIN UrlHints ON UrlHints.UrlHash = UrlResource.UrlHash
                WHERE (((instr('0123456789ABCDEF', substr(hex(substr(Hints, {byteIndex + 1}, 1)), 1, 1)) - 1) * 16
                    + (instr('0123456789ABCDEF', substr(hex(substr(Hints, {byteIndex + 1}, 1)), 2, 1)) - 1)) & {bitMask}) != 0;
                """;
    }

    private static (int ByteIndex, int BitMask) GetHintMask(int hintIndex)
    {
        var byteIndex = hintIndex / 8;
        var bitPos = hintIndex % 8;
        var bitMask = 1 << bitPos;
        return (byteIndex, bitMask);
    }

    public static string? BulkInsert(List<UrlHints> items)
    {
        if (items.Count == 0) return null;

        var valueStringBuilder = new ValueStringBuilder();
        try
        {
            // OR IGNORE skips rows that conflict with an existing key instead of failing the whole
            // statement.
            valueStringBuilder.Append("INSERT OR IGNORE INTO UrlHints (UrlHash, Hints) VALUES \n");

            var appendedItems = 0;
            foreach (var item in items)
            {
                // Items without hint bytes are skipped, and commas go only between appended rows.
                if (item.Hints.Length == 0) continue;

                if (appendedItems > 0) valueStringBuilder.Append(',');

                valueStringBuilder.Append('(');

                // UrlHash
                valueStringBuilder.Append(item.UrlHash.ToString(CultureInfo.InvariantCulture));

                valueStringBuilder.Append(",X'");

                // Hints
                valueStringBuilder.Append(Convert.ToHexString(item.Hints));

                valueStringBuilder.Append("')");

                appendedItems++;
            }

            // Null when every item was skipped, so callers never receive an INSERT with no rows.
            return appendedItems == 0 ? null : valueStringBuilder.AsSpan().ToString();
        }
        finally
        {
            valueStringBuilder.Dispose();
        }
    }
}
