/*
 * Removes a given directory; implementations decide how.
 */
namespace Dalrotix.Core.Chrome
{
    public interface IDirectoryCleaner
    {
        void Delete(System.IO.DirectoryInfo dir);
    }
}
