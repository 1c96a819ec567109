/*
 * Outer JSON wrapper whose Result leads to the images script's value.
 */
namespace Dalrotix.Core.Chrome
{
    internal sealed record ImagesScriptResultObject
    {
        public ImagesScriptResultValue Result
        {
            get;
            set;
        }
    }
}
