/*
 * Defines commands that nest through Add and Children; translatable ones produce SQL statements
 * from a provider and migration context.
 */
using System.Collections.Generic;
using Dalrotix.Core.Data.Migsharp.Providers;

namespace Dalrotix.Core.Data.Migsharp.Core;

public interface ICommand
{
    void Add(ICommand child);

    IEnumerable<ICommand> Children { get; }
}

public interface ITranslatableCommand : ICommand
{
    IEnumerable<string> ToSql(IProvider provider, IMigrationContext context);
}
