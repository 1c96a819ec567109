/*
 * Fluent builder interfaces for newly added foreign keys, indexes, primary keys and unique
 * constraints; each method returns the same interface, so calls chain.
 */
namespace Dalrotix.Core.Data.Migsharp;

public interface IAddedForeignKey
{
	IAddedForeignKey InSchema(string schemaName);
	IAddedForeignKey Through(string columnName, string referencedColumnName);
	IAddedForeignKey CascadeOnDelete();
}

public interface IAddedIndex
{
	IAddedIndex OnColumn(string columnName);
}

public interface IAddedPrimaryKey
{
	IAddedPrimaryKey OnColumn(string columnName);
}

public interface IAddedUniqueConstraint
{
	IAddedUniqueConstraint OnColumn(string columnName);
}
