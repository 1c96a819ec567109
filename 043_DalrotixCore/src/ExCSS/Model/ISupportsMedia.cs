/*
 * Marks a model element that exposes the MediaTypeList it applies to.
 */
namespace Dalrotix.Core.ExCSS.Model
{
    internal interface ISupportsMedia
    {
        MediaTypeList Media { get; }
    }
}
