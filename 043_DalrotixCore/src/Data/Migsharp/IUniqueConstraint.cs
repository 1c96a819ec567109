/*
 * Existing unique constraints are looked up by constraint name and can be dropped.
 */
namespace Dalrotix.Core.Data.Migsharp;

public interface IUniqueConstraint
{
	void Drop();
}

public interface IUniqueConstraintCollection
{
	IUniqueConstraint this[string constraintName] { get; }
}
