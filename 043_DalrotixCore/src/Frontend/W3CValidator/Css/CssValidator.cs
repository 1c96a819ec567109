/*
 * Call turns a parameter dictionary into an ICssValidationResult, and IError describes one error
 * held in the result's error groups.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Frontend.W3CValidator.Css
{
    internal interface ICssValidator
    {
        ICssValidationResult Call(IDictionary<string, object> parameters);
    }

    public interface IError
    {
        string Context { get; }
        int Line { get; }
        string Property { get; }
        string Message { get; }
        string SkippedString { get; }
        string Subtype { get; }
        string Type { get; }
    }
}
