/*
 * Existing indexes are looked up by index name and can be dropped.
 */
namespace Dalrotix.Core.Data.Migsharp;

public interface IIndex
{
	void Drop();
}

public interface IIndexesCollection
{
	IIndex this[string indexName] { get; }
}
