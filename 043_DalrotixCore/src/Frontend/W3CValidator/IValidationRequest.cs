/*
 * Exposes a validation request's parameters as a name-to-object dictionary.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Frontend.W3CValidator
{
    public interface IValidationRequest
    {
        IDictionary<string, object> Parameters { get; }
    }
}
