/*
 * Marks a model element that exposes a StyleDeclaration of its declarations.
 */
using Dalrotix.Core.ExCSS.Model.Rules;

namespace Dalrotix.Core.ExCSS.Model
{
    internal interface ISupportsDeclarations
    {
        StyleDeclaration Declarations { get; }
    }
}
