/*
 * Describes a CSS validation result: validity, checker, CSS level, date and checked Uri, plus
 * issues split into error groups and warning groups.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.Frontend.W3CValidator.Css
{
    public interface ICssValidationResult
    {
        string CheckedBy { get; }
        string CssLevel { get; }
        DateTime Date { get; }
        IIssuesList Issues { get; }
        string Uri { get; }
        bool Valid { get; }
    }
    
    /// <summary>
    /// Each group carries a Uri of its own beside the result's Uri, together with its errors or
    /// warnings.
    /// </summary>
    public interface IIssuesList
    {
        IEnumerable<IErrorsList> ErrorsGroups { get; }
        IEnumerable<IWarningsList> WarningsGroups { get; }
    }

    public interface IErrorsList
    {
        IEnumerable<IError> Errors { get; }
        string Uri { get; }
    }

    public interface IWarningsList
    {
        IEnumerable<IWarning> Warnings { get; }
        string Uri { get; }
    }

    public interface IWarning
    {
        string Context { get; }
        int Level { get; }
        int Line { get; }
        string Message { get; }
    }
}
