/*
 * Carries one error message string, required by its only constructor.
 */
namespace Dalrotix.License.Abstractions
{
    public class ErrorResponse
    {
        public string Error { get; set; }

        public ErrorResponse(string error)
        {
            Error = error;
        }
    }
}
