/*
 * Carries one error message together with the line and column it refers to.
 */
namespace Dalrotix.Core.Chrome
{
    internal class ChromeAmpError
    {
        public int Line { get; set; }
        public int Column { get; set; }
        public string Error { get; set; }
    }
}
