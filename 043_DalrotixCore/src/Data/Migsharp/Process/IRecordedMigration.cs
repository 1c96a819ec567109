/*
 * A read-only record of a migration's used data types, new object names and methods.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Data.Migsharp.Process;

public interface IRecordedMigration
{
    IEnumerable<UsedDataType> DataTypes { get; }

    IEnumerable<string> NewObjectNames { get; }

    IEnumerable<string> Methods { get; }
}
