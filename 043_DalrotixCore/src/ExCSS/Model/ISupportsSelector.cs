/*
 * Marks a model element whose BaseSelector can be read and replaced.
 */
using Dalrotix.Core.ExCSS.Model.Selector;

namespace Dalrotix.Core.ExCSS.Model
{
    internal interface ISupportsSelector
    {
        BaseSelector Selector { get; set; }
    }
}
