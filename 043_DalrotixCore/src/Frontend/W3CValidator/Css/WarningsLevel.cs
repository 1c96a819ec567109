/*
 * None is -1, so Important through All run from 0 to 2.
 */
namespace Dalrotix.Core.Frontend.W3CValidator.Css
{
    public enum WarningsLevel
    {
        None = -1,
        Important = 0,
        Normal = 1,
        All = 2
    }
}
