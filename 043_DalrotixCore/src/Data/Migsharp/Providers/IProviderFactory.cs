/*
 * Enumerates provider metadata and resolves the provider for a given metadata entry.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Data.Migsharp.Providers;

public interface IProviderFactory
{
    IProvider GetProvider(IProviderMetadata metadata);

    IEnumerable<IProviderMetadata> GetProviderMetadatas();
}
