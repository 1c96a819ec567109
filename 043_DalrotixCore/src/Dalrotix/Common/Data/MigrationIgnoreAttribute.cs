namespace Dalrotix.Common.Data;

/// <summary>
/// Keeps a property out of the table SqliteSqlBuilder derives from its class: no column is
/// created, inserted or updated for it.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class MigrationIgnoreAttribute : Attribute
{
}
