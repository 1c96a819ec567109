/*
 * Outer JSON wrapper whose Result leads to the frontend script's value.
 */
namespace Dalrotix.Core.Chrome
{
    internal sealed record FrontendScriptResultObject
    {
        public FrontendScriptResultValue Result
        {
            get;
            set;
        }
    }
}
