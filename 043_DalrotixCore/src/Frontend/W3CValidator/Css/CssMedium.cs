/*
 * Lists the media types that a CSS validation can target, from All to Presentation.
 */
namespace Dalrotix.Core.Frontend.W3CValidator.Css
{
    public enum CssMedium
    {
        All,
        Aural,
        Braille,
        Embossed,
        Handheld,
        Print,
        Project,
        Screen,
        Tty,
        Tv,
        Presentation
    }
}
