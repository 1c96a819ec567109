namespace Dalrotix.Common.Extensions;

/// <summary>
/// Byte counts as kilobytes of 1024 bytes, rounded to two decimals; the unit performance budgets
/// are given in.
/// </summary>
public static class NumberExtensions
{
    public static decimal ToKilobytes(this decimal bytes) => Math.Round(bytes / 1024m, 2, MidpointRounding.AwayFromZero);

    public static decimal ToKilobytes(this double bytes) => ToKilobytes((decimal)bytes);

    public static decimal ToKilobytes(this long bytes) => ToKilobytes((decimal)bytes);

    public static decimal ToKilobytes(this int bytes) => ToKilobytes((decimal)bytes);

    public static decimal? ToKilobytes(this decimal? bytes) => bytes.HasValue ? ToKilobytes(bytes.Value) : null;

    public static decimal? ToKilobytes(this double? bytes) => bytes.HasValue ? ToKilobytes((decimal)bytes.Value) : null;

    public static decimal? ToKilobytes(this long? bytes) => bytes.HasValue ? ToKilobytes((decimal)bytes.Value) : null;
}
