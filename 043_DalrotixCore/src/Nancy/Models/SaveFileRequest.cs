/*
 * Bound body of the SaveFile route: source path, target path and delete flag.
 */
namespace Dalrotix.Core.Nancy.Models
{
    class SaveFileRequest
    {
        public string OriginalFilePath { get; set; }

        public string SaveFilePath { get; set; }

        public bool DeleteOriginalFile { get; set; }
    }
}
