namespace Dalrotix.Api.Core;

/// <summary>
/// Response-only UTC conversion so Swagger shows "Z" for timestamps from audit DBs.
/// Values of unspecified kind are taken to be UTC already.
/// </summary>
public static class ApiDateTime
{
    public static DateTime AsUtc(DateTime value)
    {
        // Unspecified values are relabelled without shifting the clock. Local values are shifted
        // using the server's time zone offset.
        return value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : value.ToUniversalTime();
    }

    public static DateTime? AsUtc(DateTime? value)
    {
        return value == null ? null : AsUtc(value.Value);
    }
}
