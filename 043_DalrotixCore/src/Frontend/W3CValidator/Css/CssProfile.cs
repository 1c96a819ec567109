/*
 * Lists the CSS profiles: CSS1, CSS2, CSS2.1 and CSS3.
 */
namespace Dalrotix.Core.Frontend.W3CValidator.Css
{
    public enum CssProfile
    {
        Css1,
        Css2,
        Css21,
        Css3
    }
}
