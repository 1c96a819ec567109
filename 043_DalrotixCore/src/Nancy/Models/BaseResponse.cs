/*
 * Abstract base for JSON replies with success and error flags and a message.
 */
namespace Dalrotix.Core.Nancy.Models
{
    abstract class BaseResponse
    {
        public bool IsSuccess { get; set; }

        public bool IsError { get; set; }

        public string ErrorMessage { get; set; }
    }
}
