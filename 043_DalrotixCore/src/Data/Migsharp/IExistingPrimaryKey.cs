/*
 * Drop or rename operations on a table's existing primary key.
 */
namespace Dalrotix.Core.Data.Migsharp;

public interface IExistingPrimaryKey
{
	void Drop();
	void Rename(string newName);
}
