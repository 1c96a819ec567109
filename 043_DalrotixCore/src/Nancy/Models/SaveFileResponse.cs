/*
 * Reply of the SaveFile route: error flag, message and target path.
 */
namespace Dalrotix.Core.Nancy.Models
{
    class SaveFileResponse
    {
        public bool IsError { get; set; }

        public string ErrorMessage { get; set; }

        public string SaveFilePath { get; set; }
    }
}
