/*
 * Tags an exception as already logged through its Data dictionary. An ObjectDisposedException
 * never counts as logged, even when it is tagged.
 */
namespace Dalrotix.WebsiteAuditor.Infrastructure;

internal static class DatabaseSessionFailure
{
    private const string LoggedKey = "LoggedByDatabaseSession";

    public static void MarkLogged(Exception exception)
    {
        exception.Data[LoggedKey] = true;
    }

    public static bool WasLogged(Exception exception)
    {
        return exception is not ObjectDisposedException
               && exception.Data.Contains(LoggedKey);
    }
}
