/*
 * Checks all reporters together and hands back errors and warnings as two out strings.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Data.Migsharp.Process;

public interface IValidator
{
    void Validate(IEnumerable<IMigrationReporter> reporters, out string errors, out string warnings);
}
