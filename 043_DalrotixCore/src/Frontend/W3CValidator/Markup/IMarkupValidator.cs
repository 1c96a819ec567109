/*
 * Call turns a parameter dictionary into an IMarkupValidationResult.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Frontend.W3CValidator.Markup
{
    internal interface IMarkupValidator
    {
        IMarkupValidationResult Call(IDictionary<string, object> parameters);
    }
}
