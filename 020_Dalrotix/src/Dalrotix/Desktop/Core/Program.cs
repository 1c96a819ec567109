/*
 * Holds one process-wide boolean switch, shared through a static field.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.Extensions.Configuration;
using Dalrotix.Core;

namespace Dalrotix.Desktop.Core;

internal class InternalFlags
{
    /// <summary>
    /// False until some code assigns it.
    /// </summary>
    internal static bool Enabled;
}
