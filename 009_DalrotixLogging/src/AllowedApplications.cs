/*
 * Returns the names of the AllowedApplication enum members as a read-only list, built anew on
 * every call.
 */
namespace Dalrotix.Logging;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

public static class AllowedApplications
{
    public static ReadOnlyCollection<string> Applications()
    {
        var names = Enum.GetNames(typeof(AllowedApplication));
        return names.Select(s => s).ToList().AsReadOnly();
    }
}
