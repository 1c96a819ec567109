/*
 * Existing foreign keys are looked up by constraint name and can be dropped.
 */
namespace Dalrotix.Core.Data.Migsharp;

public interface IForeignKey
{
	void Drop();
}

public interface IForeignKeyCollection
{
	IForeignKey this[string constraintName] { get; }
}
