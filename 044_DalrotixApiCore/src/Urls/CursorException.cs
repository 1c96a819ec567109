namespace Dalrotix.Api.Core.Urls;

/// <summary>Cursor string is not a valid base64url payload.</summary>
public sealed class InvalidCursorException : Exception
{
    /// <summary>
    /// Decode throws this for every parse, field or range failure, so callers only need to catch
    /// this one type.
    /// </summary>
    public InvalidCursorException()
        : base("Cursor is not a valid cursor token.")
    {
    }
}

/// <summary>Cursor hash does not match the current request's resolved filter + sort.</summary>
public sealed class CursorMismatchException : Exception
{
    public CursorMismatchException()
        : base("Cursor was produced by a request with different filter or sort parameters.")
    {
    }
}
