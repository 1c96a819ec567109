/*
 * Lists three device form factors: mobile, tablet and desktop.
 */
namespace Dalrotix.Core.Google.Crux
{
    internal enum FormFactor
    {
        Mobile,
        Tablet,
        Desktop
    }
}
