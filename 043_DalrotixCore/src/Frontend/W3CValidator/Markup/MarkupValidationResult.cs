using System.Collections.Generic;

namespace Dalrotix.Core.Frontend.W3CValidator.Markup
{
    /// <summary>
    /// These have the same names as the Css namespace interfaces but are distinct types. They add a
    /// Count and hold IIssue items.
    /// </summary>
    /// <summary>
    /// What IMarkupValidator.Call returns: the errors and the warnings of one markup check.
    /// </summary>
    internal interface IMarkupValidationResult
    {
        IErrorsList Errors { get; }
        IWarningsList Warnings { get; }
    }

    internal interface IErrorsList
    {
        int Count { get; }
        IEnumerable<IIssue> Errors { get; }
    }

    internal interface IWarningsList
    {
        int Count { get; }
        IEnumerable<IIssue> Warnings { get; }
    }

    internal interface IIssue
    {
        int Column { get; }
        string Explanation { get; }
        int Line { get; }
        string Message { get; }
        string MessageId { get; }
        string Source { get; }
    }
}
