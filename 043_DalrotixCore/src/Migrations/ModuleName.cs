namespace Dalrotix.Core.Migrations;

/// <summary>
/// Migration module names; a module name picks the migrations of one kind of database.
/// </summary>
public static class ModuleName
{
	public const string WebsiteAuditor = nameof(WebsiteAuditor);
}
