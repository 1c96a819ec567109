/*
 * Error shape pairing an integer code with a message text.
 */
namespace Dalrotix.Core.Google;

public class GoogleApiError
{
    public int Code { get; set; }

    public string Message { get; set; }
}
