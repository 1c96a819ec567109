/*
 * Lists selector parts: plain data, attribute stages, classes, pseudo-classes with functions, and
 * pseudo-elements.
 */
namespace Dalrotix.Core.ExCSS.Model
{
    internal enum SelectorOperation
    {
        Data,
        Attribute,
        AttributeOperator,
        AttributeValue,
        AttributeEnd,
        Class,
        PseudoClass,
        PseudoClassFunction,
        PseudoClassFunctionEnd,
        PseudoElement
    }
}
